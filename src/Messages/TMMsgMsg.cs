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
