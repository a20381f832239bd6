/*
 * Small entity records that the other message namespaces embed to name users, clients, groups,
 * subclients, providers, tasks, replication groups and VM allocation policies by id and name. They
 * hold data only, with no behavior.
 */
namespace CvEntitiesMsg
{
    public class UserEntity { public int userId; public string userName; }

    public class ClientEntity { public int clientId; public string clientName; public string hostName; }

    /// <summary>
    /// The numbers are set explicitly, so reordering members keeps them, while JSON writes the
    /// names.
    /// </summary>
    public enum EntityType { client = 3, clientGroup = 28, subclient = 7 }

    /// <summary>An entity named by its ids and names; _type_ tells which kind it is.</summary>
    public class GenericEntity
    {
        public EntityType _type_;
        public int clientId; public string clientName;
        public int clientGroupId; public string clientGroupName;
        public int subclientId; public string subclientName;
    }

    public class ClientGroupEntity { public int clientGroupId; public string clientGroupName; }

    public class ProviderEntity { public int providerId; public string providerName; }

    public class NameValue { public string name; public string value; }

    public class SubtaskEntity { public int taskId; public int subtaskId; }

    public class ProcessingInstructionInfo { public UserEntity user; }

    public class ReplicationGroupEntity { public int replicationGroupId; public string replicationGroupName; }

    /// <summary>
    /// VPT_NONE is 0, the value an unset policyType holds.
    /// </summary>
    public enum VMAllocationPolicyType { VPT_NONE, VPT_NEW_VM, VPT_LIVE_MOUNT }

    public class VMAllocationPolicyEntity { public int vmAllocPolicyId; public string vmAllocPolicyName; public VMAllocationPolicyType policyType; }

    public class SubClientEntity
    {
        /// <summary>
        /// GetApplicationId in DbContexts reads a row into this type with only applicationId
        /// selected, so the other members stay at their defaults there.
        /// </summary>
        public int subclientId; public string subclientName;
        public int clientId; public string clientName; public string clientGUID;
        public int applicationId; public string appName;
        public int instanceId; public string instanceName;
    }
}
