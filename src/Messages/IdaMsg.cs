/*
 * Request and reply shapes for VM provisioning. They cover allocation policies and their listing,
 * VM templates, live mounts, guest file and VM detail browsing, disk layouts, live browse recovery
 * points, Hedvig datastores, provisioning labs and VM lists. Replies derive from
 * ProcessingInfoBase and hold their results in lists or a single entity. VMAllocationPolicy and
 * HedvigDatastore are embedded again in TMMsgMsg.VMProvisioningOption. GetVirtualMachinesResp
 * returns the same AppMsg.VMStatusInfo rows that CVIDAEntityDbContext.GetVMStatusInfo reads.
 */
using System.Collections.Generic;
using XmlManagedMsg;

namespace IdaMsg
{
    /// <summary>
    /// VMPOLICY_NONE is 0, so a VMAllocationPolicyReq sent without an action carries it.
    /// </summary>
    public enum VMPolicyAction { VMPOLICY_NONE, VMPOLICY_CREATE, VMPOLICY_UPDATE, VMPOLICY_DELETE }

    /// <summary>
    /// eb_None is 0, the value of an unset operation.
    /// </summary>
    public enum VAppOperation { eb_None, eb_Failover, eb_TestFailover, eb_Failback }

    /// <summary>
    /// VM_TARGET_DEFAULT is 0; VMLiveMount and VMProvisioningOption both carry a target of this
    /// type.
    /// </summary>
    public enum VMTargetType { VM_TARGET_DEFAULT, VM_TARGET_IMAGE }

    public class VMAllocationPolicy
    {
        public CvEntitiesMsg.VMAllocationPolicyEntity entity;
        /// <summary>
        /// The vendor may be any VSVendor name; aliases such as hyperV and vsHyperV are the same
        /// value.
        /// </summary>
        public CommonMsg.VSVendor vendor;
        public bool isLiveMountEnabled;
        public bool isDisabled;
    }

    public class GetVMPolicyReq
    {
        public CvEntitiesMsg.UserEntity user;
        public int policyid; public string policyName;
        /// <summary>
        /// Each of these switches is false when the request leaves it out.
        /// </summary>
        public bool deep, showDisabled, checkUserAssociation, labTemplatesOnly, showResourceGroupPolicy, showNonResourceGroupPolicy, isoEnabledOnly;
        public CommonMsg.VSVendor vendor;
        public int flags;
    }

    public class GetVMPolicyResp : ProcessingInfoBase
    {
        public ApiMsg.GenericResp errorResp;
        public List<VMAllocationPolicy> policy;
        /// <summary>
        /// True whenever errorResp is non-null; it says nothing of the error's content.
        /// </summary>
        public bool iserrorRespSet => errorResp != null;
        /// <summary>
        /// True for an empty list as well, since only a null policy reads as unset. This differs
        /// from TMMsgMsg.GetClientsForPackage.isclientsSet, which also needs a count above 0.
        /// </summary>
        public bool ispolicySet => policy != null;
    }

    public class VMAllocationPolicyReq { public CvEntitiesMsg.UserEntity user; public VMPolicyAction action; public VMAllocationPolicy policy; }

    public class VMAllocationPolicyResp : ProcessingInfoBase { public CvEntitiesMsg.VMAllocationPolicyEntity policy; }

    public class VMTemplate { public string name; public string guid; public CommonMsg.VSVendor vendor; public string vendorAddress; }

    public class GetVMTemplateListReq { public CvEntitiesMsg.UserEntity user; public CommonMsg.VSVendor vendor; public string vendorAddress; }

    public class GetVMTemplateListResp : ProcessingInfoBase { public List<VMTemplate> templates; }

    /// <summary>A live mount of a VM, kept on the VM while it is mounted.</summary>
    public class VMLiveMount { public int jobId; public string policyName; public VMTargetType targetType; }

    public class VMDisk { public string name; public string datastore; public int sizeGB; }

    public class VMNic { public string name; public string network; public string macAddress; }

    public class VMSnapshot { public int id; public string name; public long createdTime, expiryTime; }

    public class GuestFile { public string path; public string name; public bool isFolder; public long size; }

    public class BrowseVMGuestReq { public string vmGuid; public int pseudoClientId; public string path; public bool foldersOnly; public CommonMsg.UserPassword guestCredentials; public string server; }

    public class BrowseVMGuestResp : ProcessingInfoBase { public List<GuestFile> items; }

    /// <summary>A VM's details with the parts asked for.</summary>
    public class BrowseVMDetailsReq { public string vmGuid; public int pseudoClientId, instanceId, proxyClientId; public bool snapshots, disks, networks, toolsStatus; }

    public class GetVMDiskConfigReq { public CvEntitiesMsg.UserEntity user; public string vmGuid; }

    public class GetVMDiskConfigResp : ProcessingInfoBase { public List<VMDisk> disks; }

    public class GetVMInfoReq { public string vmGuid; public string vmName; }

    /// <summary>Moves the expiry of a VM's live browse recovery point.</summary>
    public class SetLiveBrowseRecoveryPointsReq { public string vmGuid; public int recoveryPointId; public long expiryTime; }

    public class HedvigDatastore { public int datastoreId; public string name; public int sizeGB; public int clientId; public string vmHost; public int distributeStorageId; }

    public class GetHedvigDatastoresReq { public int propertyLevel, clientId, distributeStorageId; public string vmHost; }

    public class GetHedvigDatastoresResp : ProcessingInfoBase { public List<HedvigDatastore> datastores; }

    public class VMProvLab { public int labId; public string labName; public string description; public int policyId; public List<string> vmGuids; }

    /// <summary>
    /// LAB_CREATE is 0 and is what an unset action holds.
    /// </summary>
    public enum VMProvLabAction { LAB_CREATE, LAB_UPDATE, LAB_DELETE }

    public class GetVMProvLabReq { public CvEntitiesMsg.UserEntity user; public int labId; public string labName; }

    public class GetVMProvLabResp : ProcessingInfoBase { public List<VMProvLab> labs; }

    public class ManageVMProvLabReq { public CvEntitiesMsg.UserEntity user; public VMProvLabAction action; public VMProvLab lab; }

    public class ManageVMProvLabResp : ProcessingInfoBase { public VMProvLab lab; }

    public class GetVirtualMachinesReq { public CvEntitiesMsg.UserEntity user; public CommonMsg.VSVendor vendor; public string vmName; public int pseudoClientId; public int vmGroupId; }

    /// <summary>
    /// Holds the same VMStatusInfo type that GetVMStatusInfo in DbContexts fills from the vm table.
    /// </summary>
    public class GetVirtualMachinesResp : ProcessingInfoBase { public List<AppMsg.VMStatusInfo> vmStatusInfoList; }
}
