using System.Collections.Generic;
using XmlManagedMsg;

namespace AppMsg
{
    /// <summary>A signed-in session, found by its token.</summary>
    public class SessionInfo { public string token; public string sessionId; public int userId; public string userName; public int localeId; }

    public class GetSessionInfoReq { public string token; }

    public class GetSessionInfoResp : ProcessingInfoBase { public SessionInfo session; }

    public enum VmStatusEnum { statusAny, statusOn, statusOff }

    public class VMStatusInfo
    {
        public string strGUID; public string vmName;
        public CommonMsg.VSVendor vendor;
        public int clientId; public int vmGroupId;
        public VmStatusEnum vmStatus;
        public bool backupValidationEnabled;
        public List<int> userIds;
        public List<IdaMsg.VMLiveMount> activeMounts;
    }

    public class VMStatusInfoReq { public CvEntitiesMsg.UserEntity user; public string vmGuid; }

    public class VMStatusInfoResp : ProcessingInfoBase { public List<VMStatusInfo> vmStatusInfoList; }

    public class Associations { public List<CvEntitiesMsg.SubClientEntity> entity; }

    public class SubClientInfo { public CvEntitiesMsg.SubClientEntity subClientEntity; public bool backupValidationEnabled; }

    public class GetSubClientPropertiesRequest { public CvEntitiesMsg.UserEntity user; public Associations association; }

    public class GetSubClientPropertiesResponse : ProcessingInfoBase { public List<SubClientInfo> subClientProperties; }

    public class SetImpersonationCredentialsReq { public string login; public string password; }
}

namespace AppMsg
{
    public enum ListPropertyLevels { ListPropVapp, allProperties }

    public class LivesyncAssociatedJob
    {
        public int jobId; public string failureReason;
        public bool isfailureReasonSet => failureReason != null;
    }

    /// <summary>A VM replication pair (streaming, application 106).</summary>
    public class VSAReplicationInfo
    {
        public int replicationId;
        public CvEntitiesMsg.SubClientEntity entity;
        public CvEntitiesMsg.SubtaskEntity subTask;
        public CvEntitiesMsg.SubClientEntity destinationInstance;
        public CvEntitiesMsg.ClientEntity destProxy;
        public CvEntitiesMsg.ReplicationGroupEntity replicationGroup;
        public long lastBackupTime, lastRestoreTime, VMSyncedTillTime;
        public int lastSyncedBkpJob, BkpJobsToSync, status, SLAStatus, RPOSecs, RPOBehindSecs, DRVendorType, SourceVendorType, vmLastReplicationJobStatus;
        public string FailoverStatus, sourceName, destinationName, sourceGuid, destinationGuid, replicationGuid, replicationTarget, VMReplInfoProperties, vmLastReplicationJobFailureReason;
        public bool vmToolsinstalled, isFailbackAllowed;
        public List<LivesyncAssociatedJob> associatedJobs;
    }

    public class GetVSAReplicationReq { public CvEntitiesMsg.UserEntity user; public VSAReplicationInfo siteInfo; public ListPropertyLevels propertyLevel; }

    public class GetVSAReplicationResp : ProcessingInfoBase { public List<VSAReplicationInfo> siteInfo; }

    public class SetVSAReplicationReq { public CvEntitiesMsg.UserEntity user; public VSAReplicationInfo siteInfo; }

    public class DeleteVSAReplicationReq { public VSAReplicationInfo siteInfo; }

    /// <summary>A LiveSync replication pair (SQL, file system, Exchange, Oracle and VMs).</summary>
    public class LiveSyncReplicationInfo
    {
        public int replicationId;
        public CvEntitiesMsg.SubClientEntity source;
        public CvEntitiesMsg.SubClientEntity destination;
        public CvEntitiesMsg.SubtaskEntity subTask;
        public CvEntitiesMsg.ClientEntity destProxy;
        public CvEntitiesMsg.ReplicationGroupEntity replicationGroup;
        public long lastBackupTime, lastRestoreTime, VMSyncedTillTime;
        public int lastSyncedBkpJob, BkpJobsToSync, status, SLAStatus, RPOSecs, RPOBehindSecs, DRVendorType, SourceVendorType, lastReplicationJobStatus;
        public string failoverStatus, restoreSource, destinationName, sourceGuid, destinationGuid, replicationGuid, replicationTarget, VMReplInfoProperties, lastReplicationJobFailureReason;
        public bool vmToolsinstalled, isFailbackAllowed;
        public List<LivesyncAssociatedJob> associatedJobs;
    }

    public class LiveSyncReplicationReq { public CvEntitiesMsg.UserEntity user; public LiveSyncReplicationInfo siteInfo; }

    public class LiveSyncReplicationResp : ProcessingInfoBase { public List<LiveSyncReplicationInfo> siteInfo; }

    /// <summary>An operation on the destination database of a LiveSync SQL pair.</summary>
    public class SQLDatabaseOperationReq { public int replicationId; public int taskId; public string action; }
}
