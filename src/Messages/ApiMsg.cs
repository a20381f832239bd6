/*
 * Declares the API message types that CVWebUtil serializes to XML and sends to the CommServe,
 * together with the replies it decodes. Types deriving from ProcessingInfoBase are replies, and
 * their errorCode is what SendCheck and Found test. Apart from two computed "is set" properties
 * and two lists that start empty, the types are plain fields whose defaults (0, false, null) are
 * what is sent when a caller leaves a field unset. They cover vCloud Director content, DR VM
 * operations, VM restores, hypervisors and VM groups, DR groups, replication groups and array
 * replication.
 */
using System.Collections.Generic;
using XmlManagedMsg;

namespace ApiMsg
{
    /// <summary>
    /// Adds nothing to ProcessingInfoBase, so the only thing it carries is the error code and
    /// message.
    /// </summary>
    public class GenericResp : ProcessingInfoBase { }

    public class VMLiveMountReq { public string policyName; }

    public enum VCDContentOperation { ADD, REMOVE }

    public class VCDMetadataEntry { public string key; public string value; }

    /// <summary>An item of a vCloud Director client's content (a vApp, a template or a catalog).</summary>
    public class VCDContent { public int clientId; public string name; public string type; public List<VCDMetadataEntry> metadata; }

    /// <summary>
    /// operation defaults to ADD, the first enum value, when left unset.
    /// </summary>
    public class VCloudDirectorContentManageRequest { public int clientId; public VCDContentOperation operation; public List<VCDContent> content; }

    public class VCloudDirectorContentManageResponse : ProcessingInfoBase { public List<VCDContent> content; }

    public class VCDMetadata { public int clientId; public string name; public List<VCDMetadataEntry> metadata; }
}

namespace ApiMsg
{
    /// <summary>
    /// PerformReplicationGroupOperation can only produce Enable, Disable, Delete or Replicate. The
    /// other values have to be set on a ReplicationGroupOperationReq directly.
    /// </summary>
    public enum ReplicationGroupOpType { PlannedFailover, UnplannedFailover, TestBootVM, UndoFailover, Failback, Enable, Disable, Delete, Replicate }

    public class DRVMOperationRequest
    {
        public string failoverType;
        /// <summary>
        /// This is true for any non-null failoverType and is computed, not stored.
        /// </summary>
        public bool isfailoverTypeSet => failoverType != null;
    }

    /// <summary>A full VM restore; inPlaceRestore null means the route's default.</summary>
    public class VMRestoreReq { public bool? inPlaceRestore; public string newName; public int destinationClientId; public string destinationPath; public List<string> paths; }

    /// <summary>The restore job that a VMRestoreReq asks for, on a VM or a VM group.</summary>
    public class VMRestoreJobReq { public VMRestoreReq restore; public string vmGuid; public int vmGroupId; public bool inPlace, fileLevel, diskBrowse; }

    /// <summary>A VM group (subclient) of a hypervisor; null members are left as they are on update.</summary>
    public class VMGroupReq { public string vmGroupName; public int clientId; public string clientName; public bool? backupValidationEnabled; public string planName; }

    public class VCloudHypervisorContent { public int vmGroupId; public string vmGroupName; public List<string> content; }

    public class CreateVsaClientReq
    {
        public string clientName, vendor, hostname, username, password;
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<string> clients = new List<string>(), clientGroups = new List<string>();
    }

    /// <summary>The hypervisor settings to change; members left out stay as they are.</summary>
    public class UpdateHyperVisorDetailsReq { public string hostname, username, password; public List<string> clients; }

    public class GetVSAClientsAndClientGroups
    {
        public List<CvEntitiesMsg.ClientEntity> clients;
        public List<CvEntitiesMsg.ClientGroupEntity> clientGroups;
    }

    /// <summary>A DR group (virtual application) of VMs that fail over together.</summary>
    public class VirtualApp
    {
        /// <summary>
        /// A drGroupId of 0 marks a group that has not been created yet. CreateDRGroup forces this
        /// value on its request.
        /// </summary>
        public int drGroupId; public string name, description;
        public IdaMsg.VAppOperation operationType;
        public int sourceClientId; public bool autoFailoverEnabled;
        public List<string> vmGuids;
    }

    /// <summary>
    /// The handler uses drGroupId 0 with a vApp to create a group, a real id with a vApp to update
    /// one, and an id with delete set to remove one.
    /// </summary>
    public class VirtualAppReq { public int drGroupId; public VirtualApp vApp; public bool delete; }

    /// <summary>
    /// GetDRGroupDetails sends one id with advanced set. GetDRGroups leaves the id at 0 and passes
    /// advanced and operationType through.
    /// </summary>
    public class GetDRGroupsReq { public int drGroupId; public bool advanced; public IdaMsg.VAppOperation operationType; }

    public class GetDRGroupsResp : ProcessingInfoBase { public List<VirtualApp> drGroups; }

    public class DRGroupClientListReq { public int sourceClientId; public int entityType; public int entityId; }

    public class DRGroupJobStatsReq { public int jobId; public int drGroupId; public int replicationId; public int clientId; }

    public enum AutoFailoverOperation { ENABLE, DISABLE, FAILOVER }

    /// <summary>
    /// operation defaults to ENABLE when left unset.
    /// </summary>
    public class AutoFailoverOpReq { public int drGroupId; public AutoFailoverOperation operation; }

    public class ReplicationGroup
    {
        public int replicationGroupId; public string replicationGroupName;
        public TMMsgMsg.ReplicationType type;
        public int applicationId; public int appGroupId; public int taskId;
        public int sourceClientId; public int destinationClientId;
        /// <summary>
        /// state is free text, separate from the enabled flag.
        /// </summary>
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

    /// <summary>
    /// A replicated array volume and its replica, tied to a subclient, a storage copy and a client.
    /// </summary>
    public class ArrayReplicationEntity { public int id; public int subclientId; public int copyId; public int clientId; public string clientName; public string arrayName; public string volumeName; public string replicaVolumeName; }

    public class GetArrayReplicationEntitiesResp : ProcessingInfoBase { public List<ArrayReplicationEntity> entities; }
}
