using System.Collections.Generic;
using XmlManagedMsg;

namespace TMMsgMsg
{
    public enum VMOperationType { noop, powerOn, powerOff, reboot, liveMount, liveUnMount, backupValidation, cross_hypervisor_failover }

    /// <summary>A provisioning operation on a VM (named by guid or name) or on a VM group.</summary>
    public class VMProvisioningOption
    {
        public CvEntitiesMsg.UserEntity user;
        public VMOperationType operationType;
        public string vmGuid; public string vmName; public int vmGroupId;
        public IdaMsg.VMAllocationPolicy vmAllocPolicy;
        public IdaMsg.VMTargetType targetType;
        public int jobId;
    }

    /// <summary>The jobs that an operation started.</summary>
    public class JobResp : ProcessingInfoBase { public List<int> jobIds; }
}

namespace TMMsgMsg
{
    public enum ReplicationType { None, VmReplication, OtherReplication }

    public enum ReplicationPairType { Unknown, StreamingReplication, SQLReplication, FSReplication, Exchange_DBReplication, OracleReplication, BlockReplication }

    public class ReplicationPairStatus { public int periodicStatus; public int continuousStatus; }

    public class ReplicationMonitorDetails
    {
        public CvEntitiesMsg.SubClientEntity srcClient, destClient, vmGroup;
        public ReplicationPairType type;
        public CvEntitiesMsg.ReplicationGroupEntity replicationGroup;
        public ReplicationPairStatus status;
        public string statusDescription, failoverStatus, vmReplInfoProperties, permanentBootStatusMessage;
        public int SLAStatus, replicationPairId, RPOSecs, bkpJobsToSync, lagTime, permanentBootStatus;
        public long lastSyncTime, lastBackupTime;
        public BlockReplicationMsg.BLRRecoveryOptions blrRecoveryOpts;
    }

    public class ReplicationMonitorResp : ProcessingInfoBase { public List<ReplicationMonitorDetails> repMonitorDetails; }

    public enum DROrchestrationType { dr_failover, dr_test_failover, dr_failback, dr_deep_replication, dr_cross_hypervisor_failover, DrReverseOperationReplication }

    public class DROrchestrationOption { public CvEntitiesMsg.UserEntity user; public DROrchestrationType operationType; public List<int> replicationIds; }

    /// <summary>Override recovery options of a continuous replication pair.</summary>
    public class UpdateReplicationOverrideOptionsReq { public int pairId; public BlockReplicationMsg.BLRRecoveryOptions recoveryOptions; }
}
