namespace CvEntitiesMsg
{
    public class UserEntity { public int userId; public string userName; }

    public class ClientEntity { public int clientId; public string clientName; public string hostName; }

    public class SubtaskEntity { public int taskId; public int subtaskId; }

    public class ProcessingInstructionInfo { public UserEntity user; }

    public class ReplicationGroupEntity { public int replicationGroupId; public string replicationGroupName; }

    public enum VMAllocationPolicyType { VPT_NONE, VPT_NEW_VM, VPT_LIVE_MOUNT }

    public class VMAllocationPolicyEntity { public int vmAllocPolicyId; public string vmAllocPolicyName; public VMAllocationPolicyType policyType; }

    public class SubClientEntity
    {
        public int subclientId; public string subclientName;
        public int clientId; public string clientName; public string clientGUID;
        public int applicationId; public string appName;
        public int instanceId; public string instanceName;
    }
}
