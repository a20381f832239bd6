using System.Collections.Generic;
using XmlManagedMsg;

namespace IdaMsg
{
    public enum VMPolicyAction { VMPOLICY_NONE, VMPOLICY_CREATE, VMPOLICY_UPDATE, VMPOLICY_DELETE }

    public enum VMTargetType { VM_TARGET_DEFAULT, VM_TARGET_IMAGE }

    public class VMAllocationPolicy
    {
        public CvEntitiesMsg.VMAllocationPolicyEntity entity;
        public CommonMsg.VSVendor vendor;
        public bool isLiveMountEnabled;
        public bool isDisabled;
    }

    public class GetVMPolicyReq
    {
        public CvEntitiesMsg.UserEntity user;
        public int policyid; public string policyName;
        public bool deep, showDisabled, checkUserAssociation, labTemplatesOnly, showResourceGroupPolicy, showNonResourceGroupPolicy, isoEnabledOnly;
        public CommonMsg.VSVendor vendor;
        public int flags;
    }

    public class GetVMPolicyResp : ProcessingInfoBase
    {
        public ApiMsg.GenericResp errorResp;
        public List<VMAllocationPolicy> policy;
        public bool iserrorRespSet => errorResp != null;
        public bool ispolicySet => policy != null;
    }

    public class VMAllocationPolicyReq { public CvEntitiesMsg.UserEntity user; public VMPolicyAction action; public VMAllocationPolicy policy; }

    public class VMAllocationPolicyResp : ProcessingInfoBase { public CvEntitiesMsg.VMAllocationPolicyEntity policy; }

    public class VMTemplate { public string name; public string guid; public CommonMsg.VSVendor vendor; public string vendorAddress; }

    public class GetVMTemplateListReq { public CvEntitiesMsg.UserEntity user; public CommonMsg.VSVendor vendor; public string vendorAddress; }

    public class GetVMTemplateListResp : ProcessingInfoBase { public List<VMTemplate> templates; }

    /// <summary>A live mount of a VM, kept on the VM while it is mounted.</summary>
    public class VMLiveMount { public int jobId; public string policyName; public VMTargetType targetType; }

    public class VMProvLab { public int labId; public string labName; public string description; public int policyId; public List<string> vmGuids; }

    public enum VMProvLabAction { LAB_CREATE, LAB_UPDATE, LAB_DELETE }

    public class GetVMProvLabReq { public CvEntitiesMsg.UserEntity user; public int labId; public string labName; }

    public class GetVMProvLabResp : ProcessingInfoBase { public List<VMProvLab> labs; }

    public class ManageVMProvLabReq { public CvEntitiesMsg.UserEntity user; public VMProvLabAction action; public VMProvLab lab; }

    public class ManageVMProvLabResp : ProcessingInfoBase { public VMProvLab lab; }

    public class GetVirtualMachinesReq { public CvEntitiesMsg.UserEntity user; public CommonMsg.VSVendor vendor; public string vmName; public int clientId; public int vmGroupId; }

    public class GetVirtualMachinesResp : ProcessingInfoBase { public List<AppMsg.VMStatusInfo> vmStatusInfoList; }
}
