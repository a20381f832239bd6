/*
 * Shapes for VM operations and provisioning, access node lists, started jobs, replication
 * monitoring and DR operations. The namespace is declared twice in the file, and both parts form
 * one namespace. GetClientsForPackage is the reply that CVIDAEntityDbContext builds for access
 * node queries. ReplicationType is what getReplicationGroupAssocId reports for a group.
 */
using System.Collections.Generic;
using XmlManagedMsg;

namespace TMMsgMsg
{
    /// <summary>
    /// noop is 0, the value an unset operationType holds. Members go by name in JSON, so
    /// cross_hypervisor_failover is written with its underscores.
    /// </summary>
    public enum VMOperationType { noop, powerOn, powerOff, reboot, liveMount, liveUnMount, backupValidation, backup, cross_hypervisor_failover, createDatastore, editDatastore, deleteDatastore }

    public enum BackupLevel { fullBackup, incrementalBackup, differentialBackup, synthFull }

    public class MediaBrowseOption { public int mediaAgentId; public int copyPrecedence; }

    /// <summary>
    /// The access node queries in DbContexts treat ostype_Unknown as any platform by comparing the
    /// parameter with that text.
    /// </summary>
    public enum InstallOSType { ostype_Unknown, ostype_Windows, ostype_Unix, ostype_Mac }

    public enum TaskOpType { taskOpEnable, taskOpDisable, taskOpDelete, taskOpRunNow }

    /// <summary>The access nodes (clients with the virtualization package) for a vendor.</summary>
    public class GetClientsForPackage
    {
        /// <summary>
        /// GetVSAClientsList sets it to the vendor asked for; GetTenantClientsForAdminAccount sets
        /// systemId.
        /// </summary>
        public CommonMsg.VSVendor vendor;
        public List<CvEntitiesMsg.ClientEntity> clients;
        /// <summary>
        /// False for both a null and an empty list, so a query that finds no access node reads as
        /// unset.
        /// </summary>
        public bool isclientsSet => clients != null && clients.Count > 0;
    }

    public class AccessNodeList { public List<GetClientsForPackage> vsaClientList; }

    /// <summary>A provisioning operation on a VM (named by guid or name) or on a VM group.</summary>
    public class VMProvisioningOption
    {
        public CvEntitiesMsg.UserEntity user;
        public VMOperationType operationType;
        public string vmGuid; public string vmName; public int vmGroupId;
        public IdaMsg.VMAllocationPolicy vmAllocPolicy;
        public IdaMsg.VMTargetType targetType;
        public int jobId;
        public BackupLevel backupLevel;
        public IdaMsg.HedvigDatastore datastore;
    }

    /// <summary>The jobs that an operation started.</summary>
    public class JobResp : ProcessingInfoBase { public List<int> jobIds; }
}

namespace TMMsgMsg
{
    /// <summary>
    /// None is both the default and what getReplicationGroupAssocId reports for an unknown group.
    /// </summary>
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

    /// <summary>
    /// dr_failover is 0. The names mix styles, and under the StringEnumConverter in Program.cs each
    /// is written exactly as declared.
    /// </summary>
    public enum DROrchestrationType { dr_failover, dr_test_failover, dr_failback, dr_deep_replication, dr_cross_hypervisor_failover, DrReverseOperationReplication, dr_replication }

    /// <summary>A DR operation on a VM (by guid) or on replication pairs.</summary>
    public class DROrchestrationOption { public CvEntitiesMsg.UserEntity user; public DROrchestrationType operationType; public List<int> replicationIds; public string vmGuid; public ApiMsg.DRVMOperationRequest options; }

    /// <summary>Override recovery options of a continuous replication pair.</summary>
    public class UpdateReplicationOverrideOptionsReq { public int pairId; public BlockReplicationMsg.BLRRecoveryOptions recoveryOptions; }
}
