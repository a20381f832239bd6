/*
 * Declares the application-level message types for sessions, VM status and inventory, hypervisors
 * (pseudo clients), VM groups and subclients, and VSA and LiveSync replication. Types deriving
 * from ProcessingInfoBase are the replies, and their errorCode decides success for SendCheck and
 * Found. Associations wraps a list of SubClientEntity and is how clients and subclients are named
 * in update, delete and property requests. VMStatusInfoReq and VMStatusInfoResp are shared by
 * several handler lookups: by guid, by hypervisor or VM group, from the entity cache, and for DR
 * group client lists.
 */
using System.Collections.Generic;
using XmlManagedMsg;

namespace AppMsg
{
    /// <summary>A signed-in session, found by its token.</summary>
    public class SessionInfo { public string token; public string sessionId; public int userId; public string userName; public int localeId; }

    /// <summary>
    /// The session is looked up by its token alone.
    /// </summary>
    public class GetSessionInfoReq { public string token; }

    public class GetSessionInfoResp : ProcessingInfoBase { public SessionInfo session; }

    /// <summary>
    /// statusAny is the enum's zero value, so an unset status field asks for VMs in any state.
    /// </summary>
    public enum VmStatusEnum { statusAny, statusOn, statusOff }

    public class VMStatusInfo
    {
        /// <summary>
        /// strGUID is the identifier that the live mount and other guid-based operations send.
        /// </summary>
        public string strGUID; public string vmName;
        public CommonMsg.VSVendor vendor;
        public int clientId; public int pseudoClientId; public int vmGroupId; public int companyId;
        public VmStatusEnum vmStatus;
        public long lastBackupTime;
        /// <summary>
        /// backupValidationEnabled is what IsBackupValidationEnabled reads for a single VM.
        /// </summary>
        public bool backupValidationEnabled, isDeleted;
        public string toolsStatus, planName;
        public List<int> userIds;
        /// <summary>
        /// The list can be null. GetVirtualMachineDetails returns an empty list in its place.
        /// </summary>
        public List<IdaMsg.VMLiveMount> activeMounts;
        public List<IdaMsg.VMDisk> disks;
        public List<IdaMsg.VMNic> nics;
        public List<IdaMsg.VMSnapshot> snapshots;
        public List<IdaMsg.GuestFile> guestFiles;
    }

    /// <summary>One VM by guid, else the VMs of a hypervisor (pseudo client) or VM group, by status and backup time.</summary>
    public class VMStatusInfoReq
    {
        public CvEntitiesMsg.UserEntity user; public string vmGuid;
        /// <summary>
        /// The list lookup sets these two fields, with the handler's instanceId going into
        /// vmGroupId. The guid lookup leaves both at 0.
        /// </summary>
        public int pseudoClientId, vmGroupId;
        /// <summary>
        /// When left unset, propertyLevel is ListPropVapp and status is statusAny, since both are
        /// the zero values of their enums.
        /// </summary>
        public ListPropertyLevels propertyLevel; public VmStatusEnum status;
        /// <summary>
        /// The time range is two long values, passed through from the caller unchanged.
        /// </summary>
        public long fromTime, toTime;
        public bool includeDeleted, referCurrentState;
    }

    /// <summary>The VMs in the entity cache whose members have the filters' values.</summary>
    public class VMEntityCacheReq { public CommonMsg.VSVendor vendor; public List<CvEntitiesMsg.NameValue> filters; }

    /// <summary>The VMs of a hypervisor (pseudo client).</summary>
    public class VSPseudoClientInventoryReq { public int pseudoClientId; }

    /// <summary>
    /// vmInfoColumnAny is the zero value, so it is what an unset field holds.
    /// </summary>
    public enum VMInfoColumn { vmInfoColumnAny, vmInfoColumnName, vmInfoColumnStatus, vmInfoColumnLastBackupTime, vmInfoColumnVendor }

    /// <summary>
    /// client is the zero value, so a new pseudo client has to set virtualServer explicitly.
    /// </summary>
    public enum ClientType { client, virtualServer }

    public class MemberServer { public CvEntitiesMsg.GenericEntity client; }

    public class MemberServers { public List<MemberServer> memberServers; }

    /// <summary>
    /// The vCenter credentials travel as a UserPassword next to the host name.
    /// </summary>
    public class VMWareVendor { public CommonMsg.UserPassword virtualCenter; public string vcenterHostName; }

    public class HyperV { public CommonMsg.UserPassword credentials; public string serverName; }

    /// <summary>
    /// Holds both a VMware block and a Hyper-V block. vsInstanceType indicates which of the two
    /// applies.
    /// </summary>
    public class VirtualServerInstance
    {
        public CommonMsg.VSVendor vsInstanceType;
        public MemberServers associatedClients;
        public VMWareVendor vmwareVendor;
        public HyperV hyperV;
    }

    public class VirtualServerPseudoClientProperties { public VirtualServerInstance virtualServerInstanceInfo; }

    public class PseudoClientsInfo { public ClientType clientType; public VirtualServerPseudoClientProperties virtualServerClientProperties; }

    /// <summary>
    /// Creation takes a generic entity for the name plus the client info, and the reply returns the
    /// new client entity.
    /// </summary>
    public class CreatePseudoClientRequest { public CvEntitiesMsg.GenericEntity entity; public PseudoClientsInfo clientInfo; }

    public class CreatePseudoClientResponse : ProcessingInfoBase { public CvEntitiesMsg.ClientEntity entity; }

    /// <summary>A hypervisor: a virtualization client (pseudo client) with its instance and access nodes.</summary>
    public class VSPseudoClient
    {
        public int clientId; public string clientName; public int instanceId; public int companyId;
        /// <summary>
        /// password sits in plain fields beside the host name and user name in this type.
        /// </summary>
        public CommonMsg.VSVendor vendor; public string hostName, userName, password;
        /// <summary>
        /// GetHypervisorProxies returns this list from the first client entry of the reply.
        /// </summary>
        public List<CvEntitiesMsg.ClientEntity> proxies;
        public List<int> permissionIds;
        public List<EVGuiMsg.VMBrowseEntity> inventory;
    }

    /// <summary>
    /// clientId 0, the default, leaves the request with no single client selected.
    /// GetHypervisorProxies sets it to pick one hypervisor.
    /// </summary>
    public class VSPseudoClientsRequest { public CvEntitiesMsg.UserEntity user; public CvEntitiesMsg.ProviderEntity provider; public int clientId; }

    public class VSPseudoClientsResponse : ProcessingInfoBase { public List<VSPseudoClient> client; }

    /// <summary>
    /// By the time UpdateHypervisorDetails sends details, the password in it has already been
    /// encrypted when it was present.
    /// </summary>
    public class UpdatePseudoClientRequest { public Associations association; public ApiMsg.UpdateHyperVisorDetailsReq details; }

    /// <summary>
    /// forceDelete defaults to false when left unset.
    /// </summary>
    public class DeleteClientRequest { public CvEntitiesMsg.UserEntity user; public Associations association; public bool forceDelete; }

    public class GetInstancePropertiesRequest { public CvEntitiesMsg.UserEntity user; public Associations association; public int propertyLevel; }

    public enum VMGroupOperation { CREATE, UPDATE, DELETE }

    /// <summary>Creates a VM group on the request's hypervisor (or the association's), or changes or deletes one.</summary>
    public class VMGroupOperationReq { public VMGroupOperation operation; public int vmGroupId; public ApiMsg.VMGroupReq group; public Associations association; }

    public class AssociateVMToPlanRequest { public List<string> vmGuids; public string planName; }

    public class GetVendorsReq { }

    public class GetVendorsResp : ProcessingInfoBase { public List<CommonMsg.VSVendor> vendors; }

    /// <summary>
    /// filterAdminClient defaults to false, so it has to be set to exclude the admin client.
    /// </summary>
    public class VSPseudoClientsForPermissionReq { public int permissionId; public CommonMsg.VSVendor vendor; public bool filterAdminClient; }

    /// <summary>
    /// The entity is named by type and id, and isClientGroup marks an id that refers to a client
    /// group.
    /// </summary>
    public class GetProxiesReq { public CvEntitiesMsg.EntityType entityType; public int entityId; public int jobId; public bool isClientGroup; }

    public class GetProxiesResp : ProcessingInfoBase { public List<CvEntitiesMsg.ClientEntity> proxies; }

    public class InstanceProperties { public int instanceId; public int clientId; public string clientName; public CommonMsg.VSVendor vendor; }

    public class GetInstancePropertiesResponse : ProcessingInfoBase { public List<InstanceProperties> instanceProperties; }

    /// <summary>
    /// This reply is shared by the guid lookup, the list lookup, the entity cache query, the
    /// hypervisor inventory and the DR group client list.
    /// </summary>
    public class VMStatusInfoResp : ProcessingInfoBase { public List<VMStatusInfo> vmStatusInfoList; }

    /// <summary>
    /// The handlers build a one-entry list, either by client id and name or by subclient id.
    /// </summary>
    public class Associations { public List<CvEntitiesMsg.SubClientEntity> entity; }

    public class SubClientInfo { public CvEntitiesMsg.SubClientEntity subClientEntity; public bool backupValidationEnabled; public string planName; public List<string> content; }

    /// <summary>The subclients that match the association (by subclient, else by client) and the filters.</summary>
    public class GetSubClientPropertiesRequest { public CvEntitiesMsg.UserEntity user; public Associations association; public List<CvEntitiesMsg.NameValue> filters; }

    /// <summary>
    /// IsBackupValidationEnabled reads backupValidationEnabled from the first entry when errorCode
    /// is 0.
    /// </summary>
    public class GetSubClientPropertiesResponse : ProcessingInfoBase { public List<SubClientInfo> subClientProperties; }

    /// <summary>
    /// Plain login and password fields, sent exactly as the handler receives them.
    /// </summary>
    public class SetImpersonationCredentialsReq { public string login; public string password; }
}

namespace AppMsg
{
    /// <summary>
    /// ListPropVapp is the zero value, so it is the level used when none is set.
    /// </summary>
    public enum ListPropertyLevels { ListPropVapp, allProperties }

    public class LivesyncAssociatedJob
    {
        public int jobId; public string failureReason;
        /// <summary>
        /// This is true for any non-null failureReason and is computed, not stored.
        /// </summary>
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
        /// <summary>
        /// Times are held as long values, and VMSyncedTillTime sits beside the last backup and
        /// restore times.
        /// </summary>
        public long lastBackupTime, lastRestoreTime, VMSyncedTillTime;
        /// <summary>
        /// The lag and SLA values are plain ints, with RPOSecs and RPOBehindSecs counted in seconds
        /// as their names state.
        /// </summary>
        public int lastSyncedBkpJob, BkpJobsToSync, status, SLAStatus, RPOSecs, RPOBehindSecs, DRVendorType, SourceVendorType, vmLastReplicationJobStatus;
        public string FailoverStatus, sourceName, destinationName, sourceGuid, destinationGuid, replicationGuid, replicationTarget, VMReplInfoProperties, vmLastReplicationJobFailureReason;
        public bool vmToolsinstalled, isFailbackAllowed;
        public List<LivesyncAssociatedJob> associatedJobs;
    }

    /// <summary>
    /// The request carries a VSAReplicationInfo in siteInfo along with a property level that
    /// defaults to ListPropVapp.
    /// </summary>
    public class GetVSAReplicationReq { public CvEntitiesMsg.UserEntity user; public VSAReplicationInfo siteInfo; public ListPropertyLevels propertyLevel; }

    /// <summary>
    /// The reply returns a list of pairs in siteInfo.
    /// </summary>
    public class GetVSAReplicationResp : ProcessingInfoBase { public List<VSAReplicationInfo> siteInfo; }

    public class SetVSAReplicationReq { public CvEntitiesMsg.UserEntity user; public VSAReplicationInfo siteInfo; }

    public class DeleteVSAReplicationReq { public VSAReplicationInfo siteInfo; }

    /// <summary>A LiveSync replication pair (SQL, file system, Exchange, Oracle and VMs).</summary>
    public class LiveSyncReplicationInfo
    {
        /// <summary>
        /// Differs from VSAReplicationInfo in how the pair is named: source and destination
        /// subclients here, against entity and destinationInstance there. It also uses
        /// restoreSource instead of sourceName and the lower-case failoverStatus.
        /// </summary>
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

    /// <summary>
    /// A single LiveSyncReplicationInfo travels in siteInfo, with the user entity beside it.
    /// </summary>
    public class LiveSyncReplicationReq { public CvEntitiesMsg.UserEntity user; public LiveSyncReplicationInfo siteInfo; }

    /// <summary>
    /// The reply returns a list of LiveSyncReplicationInfo in siteInfo.
    /// </summary>
    public class LiveSyncReplicationResp : ProcessingInfoBase { public List<LiveSyncReplicationInfo> siteInfo; }

    /// <summary>An operation on the destination database of a LiveSync SQL pair.</summary>
    public class SQLDatabaseOperationReq { public int replicationId; public int taskId; public string action; }
}
