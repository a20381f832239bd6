using System.Collections.Generic;
using XmlManagedMsg;

namespace ApiMsg
{
    public class GenericResp : ProcessingInfoBase { }

    public class VMLiveMountReq { public string policyName; }

    public enum VCDContentOperation { ADD, REMOVE }

    public class VCDMetadataEntry { public string key; public string value; }

    /// <summary>An item of a vCloud Director client's content (a vApp, a template or a catalog).</summary>
    public class VCDContent { public int clientId; public string name; public string type; public List<VCDMetadataEntry> metadata; }

    public class VCloudDirectorContentManageRequest { public int clientId; public VCDContentOperation operation; public List<VCDContent> content; }

    public class VCloudDirectorContentManageResponse : ProcessingInfoBase { public List<VCDContent> content; }

    public class VCDMetadata { public int clientId; public string name; public List<VCDMetadataEntry> metadata; }
}

namespace ApiMsg
{
    public enum ReplicationGroupOpType { PlannedFailover, UnplannedFailover, TestBootVM, UndoFailover, Failback, Enable, Disable, Delete }

    public class ReplicationGroup
    {
        public int replicationGroupId; public string replicationGroupName;
        public TMMsgMsg.ReplicationType type;
        public int applicationId; public int appGroupId; public int taskId;
        public int sourceClientId; public int destinationClientId;
        public bool enabled; public string state;
    }

    public class GetReplicationGroupsReq { public CvEntitiesMsg.UserEntity user; public int replicationGroupId; }

    public class GetReplicationGroupsResp : ProcessingInfoBase { public List<ReplicationGroup> replicationGroups; }

    public class CreateReplicationGroupReq { public CvEntitiesMsg.UserEntity user; public string replicationGroupName; public int appGroupId; public int sourceClientId; public int destinationClientId; }

    public class ModifyReplicationGroupReq { public CvEntitiesMsg.UserEntity user; public int replicationGroupId; public string replicationGroupName; public int destinationClientId; }

    /// <summary>An action on a replication group; the failover actions start a job.</summary>
    public class ReplicationGroupOperationReq { public CvEntitiesMsg.UserEntity user; public int replicationGroupId; public ReplicationGroupOpType opType; public int recoveryPointTime; }

    public class GetArrayReplicationEntities
    {
        public int copyId;
        public CvEntitiesMsg.SubClientEntity subclient;
        public CvEntitiesMsg.ClientEntity source;
        public CvEntitiesMsg.ProcessingInstructionInfo processinginstructioninfo;
    }

    public class ArrayReplicationEntity { public int id; public int subclientId; public int copyId; public int clientId; public string clientName; public string arrayName; public string volumeName; public string replicaVolumeName; }

    public class GetArrayReplicationEntitiesResp : ProcessingInfoBase { public List<ArrayReplicationEntity> entities; }
}
