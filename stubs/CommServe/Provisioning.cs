// STAND-IN (see CommServe.cs): sessions, VM allocation policies, templates, VMs and their
// operations, virtual labs, impersonation and vCloud Director content.
using System.Collections.Generic;
using System.Linq;
using CommonMsg;
using IdaMsg;

namespace CommServeStandIn
{
    public partial class CommServe
    {
        private void RegisterProvisioning()
        {
            On<AppMsg.GetSessionInfoReq>(r =>
            {
                AppMsg.SessionInfo session = estate.sessions.Find(s => s.token == r.token);
                return session == null ? Error<AppMsg.GetSessionInfoResp>("Unknown token", 401) : new AppMsg.GetSessionInfoResp { session = session };
            });

            On<GetVMPolicyReq>(r =>
            {
                bool named = r.policyid != 0 || !string.IsNullOrEmpty(r.policyName);
                var policies = estate.policies.Where(p => (r.policyid == 0 || p.entity.vmAllocPolicyId == r.policyid)
                    && Matches(r.policyName, p.entity.vmAllocPolicyName)
                    && (r.vendor == VSVendor.vsNone || p.vendor == r.vendor)
                    && (named || r.showDisabled || !p.isDisabled)).ToList();
                if (named && policies.Count == 0)
                {
                    string message = "VM policy [" + (r.policyName ?? r.policyid.ToString()) + "] not found";
                    return new GetVMPolicyResp { errorCode = 2, errorMessage = message, errorResp = Error<ApiMsg.GenericResp>(message) };
                }
                return new GetVMPolicyResp { policy = policies };
            });

            On<VMAllocationPolicyReq>(r =>
            {
                VMAllocationPolicy policy = r.policy ?? new VMAllocationPolicy();
                policy.entity ??= new CvEntitiesMsg.VMAllocationPolicyEntity();
                if (r.action == VMPolicyAction.VMPOLICY_CREATE)
                {
                    if (string.IsNullOrEmpty(policy.entity.vmAllocPolicyName))
                    {
                        return Error<VMAllocationPolicyResp>("A VM policy needs a name");
                    }
                    policy.entity.vmAllocPolicyId = NextId(estate.policies.Select(p => p.entity.vmAllocPolicyId));
                    estate.policies.Add(policy);
                    return new VMAllocationPolicyResp { policy = policy.entity };
                }
                int index = estate.policies.FindIndex(p => p.entity.vmAllocPolicyId == policy.entity.vmAllocPolicyId);
                if (index < 0)
                {
                    return Error<VMAllocationPolicyResp>("VM policy [" + policy.entity.vmAllocPolicyId + "] not found");
                }
                if (r.action == VMPolicyAction.VMPOLICY_UPDATE)
                {
                    policy.entity.vmAllocPolicyName ??= estate.policies[index].entity.vmAllocPolicyName;
                    estate.policies[index] = policy;
                }
                else if (r.action == VMPolicyAction.VMPOLICY_DELETE)
                {
                    policy = estate.policies[index];
                    estate.policies.RemoveAt(index);
                }
                else
                {
                    return Error<VMAllocationPolicyResp>("Unsupported VM policy action " + r.action);
                }
                return new VMAllocationPolicyResp { policy = policy.entity };
            });

            On<GetVMTemplateListReq>(r => new GetVMTemplateListResp
            {
                templates = estate.templates.Where(t => Matches(r.vendorAddress, t.vendorAddress) && (r.vendor == VSVendor.vsNone || t.vendor == r.vendor)).ToList()
            });

            On<AppMsg.VMStatusInfoReq>(r =>
            {
                if (r.vmGuid == null)
                {
                    if (r.pseudoClientId != 0 && !estate.hypervisors.Any(h => h.clientId == r.pseudoClientId)) return Error<AppMsg.VMStatusInfoResp>("Hypervisor [" + r.pseudoClientId + "] not found");
                    return Vms(estate.vms.Where(v => Visible(v, r.user?.userId ?? 0) && (r.pseudoClientId == 0 || v.pseudoClientId == r.pseudoClientId) && (r.vmGroupId == 0 || v.vmGroupId == r.vmGroupId)
                        && (r.status == AppMsg.VmStatusEnum.statusAny || v.vmStatus == r.status) && (r.toTime == 0 || (v.lastBackupTime >= r.fromTime && v.lastBackupTime <= r.toTime))
                        && (r.includeDeleted || !v.isDeleted)));
                }
                AppMsg.VMStatusInfo vm = FindVm(r.vmGuid, null, r.user?.userId ?? 0);
                return vm == null ? Error<AppMsg.VMStatusInfoResp>("VM [" + r.vmGuid + "] not found") : Vms(new[] { vm });
            });

            On<GetVirtualMachinesReq>(r => new GetVirtualMachinesResp
            {
                vmStatusInfoList = estate.vms.Where(vm => Visible(vm, r.user?.userId ?? 0) && !vm.isDeleted
                    && (r.vendor == VSVendor.vsNone || vm.vendor == r.vendor)
                    && (string.IsNullOrEmpty(r.vmName) || vm.vmName.Contains(r.vmName, System.StringComparison.OrdinalIgnoreCase))
                    && (r.pseudoClientId == 0 || vm.pseudoClientId == r.pseudoClientId)
                    && (r.vmGroupId == 0 || vm.vmGroupId == r.vmGroupId)).ToList()
            });

            On<AppMsg.GetSubClientPropertiesRequest>(r =>
            {
                // By subclient where one is named, else by client id or name; then by the filters' members.
                // A named subclient that is not found is an error; a client with no VM groups has none.
                var groups = estate.vmGroups.Where(g => r.association?.entity == null || r.association.entity.Any(e => e.subclientId != 0 ? e.subclientId == g.subClientEntity.subclientId
                    : (e.clientId == 0 || e.clientId == g.subClientEntity.clientId) && Matches(e.clientName, g.subClientEntity.clientName))).Where(g => HasValues(g.subClientEntity, r.filters)).ToList();
                return groups.Count == 0 && r.association?.entity?.Any(e => e.subclientId != 0) == true ? Error<AppMsg.GetSubClientPropertiesResponse>("Subclient not found") : new AppMsg.GetSubClientPropertiesResponse { subClientProperties = groups };
            });

            On<TMMsgMsg.VMProvisioningOption>(r =>
            {
                if (r.operationType >= TMMsgMsg.VMOperationType.createDatastore)
                {
                    return DatastoreOperation(r);
                }
                int userId = r.user?.userId ?? 0;
                if (r.vmGroupId != 0)
                {
                    AppMsg.SubClientInfo group = estate.vmGroups.Find(g => g.subClientEntity.subclientId == r.vmGroupId);
                    return group == null ? Error<TMMsgMsg.JobResp>("VM group [" + r.vmGroupId + "] not found")
                        : Jobs(StartJob(r.operationType.ToString(), group.subClientEntity.subclientName, userId, "vmGroup", r.vmGroupId, r.backupLevel.ToString()));
                }
                AppMsg.VMStatusInfo vm = FindVm(r.vmGuid, r.vmName, userId);
                if (vm == null)
                {
                    return Error<TMMsgMsg.JobResp>("VM [" + (r.vmGuid ?? r.vmName) + "] not found");
                }
                if (r.operationType == TMMsgMsg.VMOperationType.liveUnMount && (vm.activeMounts == null || vm.activeMounts.Count == 0))
                {
                    return Error<TMMsgMsg.JobResp>("VM [" + vm.vmName + "] has no active mounts");
                }
                int jobId = StartJob(r.operationType.ToString(), vm.vmName, userId, "vm", vm.strGUID, r.backupLevel.ToString());
                switch (r.operationType)
                {
                    case TMMsgMsg.VMOperationType.powerOn: SaveVmStatus(vm, AppMsg.VmStatusEnum.statusOn); break;
                    case TMMsgMsg.VMOperationType.powerOff: SaveVmStatus(vm, AppMsg.VmStatusEnum.statusOff); break;
                    case TMMsgMsg.VMOperationType.liveUnMount: vm.activeMounts = null; break;
                    case TMMsgMsg.VMOperationType.liveMount:
                        (vm.activeMounts ??= new List<VMLiveMount>()).Add(new VMLiveMount { jobId = jobId, policyName = r.vmAllocPolicy?.entity?.vmAllocPolicyName, targetType = r.targetType });
                        break;
                }
                return Jobs(jobId);
            });

            On<GetVMProvLabReq>(r =>
            {
                var labs = estate.labs.Where(l => (r.labId == 0 || l.labId == r.labId) && Matches(r.labName, l.labName)).ToList();
                return r.labId != 0 && labs.Count == 0 ? Error<GetVMProvLabResp>("Lab [" + r.labId + "] not found") : new GetVMProvLabResp { labs = labs };
            });

            On<ManageVMProvLabReq>(r =>
            {
                VMProvLab lab = r.lab ?? new VMProvLab();
                if (r.action == VMProvLabAction.LAB_CREATE)
                {
                    lab.labId = NextId(estate.labs.Select(l => l.labId));
                    estate.labs.Add(lab);
                    return new ManageVMProvLabResp { lab = lab };
                }
                int index = estate.labs.FindIndex(l => l.labId == lab.labId);
                if (index < 0)
                {
                    return Error<ManageVMProvLabResp>("Lab [" + lab.labId + "] not found");
                }
                if (r.action == VMProvLabAction.LAB_UPDATE)
                {
                    estate.labs[index] = lab;
                }
                else
                {
                    lab = estate.labs[index];
                    estate.labs.RemoveAt(index);
                }
                return new ManageVMProvLabResp { lab = lab };
            });

            On<AppMsg.SetImpersonationCredentialsReq>(r =>
            {
                estate.impersonation = r;
                return new ApiMsg.GenericResp();
            });

            On<ApiMsg.VCloudDirectorContentManageRequest>(r =>
            {
                if (!estate.clients.Any(c => c.clientId == r.clientId))
                {
                    return Error<ApiMsg.VCloudDirectorContentManageResponse>("Client [" + r.clientId + "] not found");
                }
                foreach (ApiMsg.VCDContent item in r.content ?? new List<ApiMsg.VCDContent>())
                {
                    int index = estate.vcdContent.FindIndex(c => c.clientId == r.clientId && Same(c.name, item.name));
                    if (r.operation == ApiMsg.VCDContentOperation.REMOVE)
                    {
                        if (index < 0) return Error<ApiMsg.VCloudDirectorContentManageResponse>("Content [" + item.name + "] not found");
                        estate.vcdContent.RemoveAt(index);
                    }
                    else if (index < 0)
                    {
                        item.clientId = r.clientId;
                        estate.vcdContent.Add(item);
                    }
                }
                return new ApiMsg.VCloudDirectorContentManageResponse { content = estate.vcdContent.Where(c => c.clientId == r.clientId).ToList() };
            });

            On<ApiMsg.VCDMetadata>(r =>
            {
                ApiMsg.VCDContent item = estate.vcdContent.Find(c => c.clientId == r.clientId && Same(c.name, r.name));
                if (item == null)
                {
                    return Error<ApiMsg.GenericResp>("Content [" + r.name + "] not found");
                }
                item.metadata ??= new List<ApiMsg.VCDMetadataEntry>();
                foreach (ApiMsg.VCDMetadataEntry entry in r.metadata ?? new List<ApiMsg.VCDMetadataEntry>())
                {
                    item.metadata.RemoveAll(m => m.key == entry.key);
                    item.metadata.Add(entry);
                }
                return new ApiMsg.GenericResp();
            });
        }
    }
}
