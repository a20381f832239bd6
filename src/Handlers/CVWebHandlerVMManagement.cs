/*
 * Builds the messages for VM allocation policies, templates, virtual machines, virtual labs,
 * impersonation and vCloud Director, stamps most of them with a user entity made from userId,
 * sends them through CVWebUtil, and returns the reply. Requests passed in are changed in place,
 * because their user field is overwritten. The guid lookup through GetVMStatusInfo is reused by
 * GetVirtualMachineDetails and IsBackupValidationEnabled. Every VM job, whether live mount,
 * validation or a by-guid operation, builds a VMProvisioningOption and sends it through the one
 * PerformVMOperation that stamps the user.
 */
using System.Collections.Generic;
using System.Net;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Virtual machine management: each call builds the CommServe request from its arguments,
    /// sends it and returns the decoded reply.
    /// </summary>
    public partial class CVWebHandlerVMManagement
    {
        /// <summary>
        /// Each call builds a new entity that carries only the user id.
        /// </summary>
        private static CvEntitiesMsg.UserEntity User(int userId) => new CvEntitiesMsg.UserEntity { userId = userId };

        #region VM allocation policies

        public IdaMsg.GetVMPolicyResp GetVMPolicyList(IdaMsg.GetVMPolicyReq req, int userId)
        {
            // req must not be null, because setting its user field would throw.
            // ProcessGetVMAllocationReq passes an empty request when it has none.
            req.user = User(userId);
            return CVWebUtil.Send<IdaMsg.GetVMPolicyResp>(req);
        }

        public IdaMsg.GetVMPolicyResp ProcessGetVMAllocationReq(IdaMsg.GetVMPolicyReq req, int userId, int localeId)
        {
            return GetVMPolicyList(req ?? new IdaMsg.GetVMPolicyReq(), userId);
        }

        public (IdaMsg.VMAllocationPolicyResp, bool) ProcessVMAllocationPolicyReq(IdaMsg.VMAllocationPolicyReq req, int userId, int localeId)
        {
            req.user = User(userId);
            // The bool is true only when errorCode is 0. An error reply is still returned to the
            // caller.
            return CVWebUtil.SendCheck<IdaMsg.VMAllocationPolicyResp>(req);
        }

        #endregion

        public IdaMsg.GetVMTemplateListResp ProcessGetVMTemplateListReq(IdaMsg.GetVMTemplateListReq req, int userId, int localeId)
        {
            req.user = User(userId);
            return CVWebUtil.Send<IdaMsg.GetVMTemplateListResp>(req);
        }

        #region Virtual machines

        public (AppMsg.VMStatusInfoResp, bool) GetVMStatusInfo(string vmGuid, int userId, int localeId)
        {
            // The lookup is by guid only, and the user entity is stamped from userId.
            return CVWebUtil.SendCheck<AppMsg.VMStatusInfoResp>(new AppMsg.VMStatusInfoReq { user = User(userId), vmGuid = vmGuid });
        }

        /// <summary>
        /// The VM's details, or with activeMounts its list of live mounts. An unknown VM is a 404.
        /// </summary>
        public object GetVirtualMachineDetails(int userId, int localeId, string vmGuid, bool activeMounts)
        {
            (AppMsg.VMStatusInfoResp resp, bool isSuccess) = GetVMStatusInfo(vmGuid, userId, localeId);
            // A failed lookup becomes a 404 carrying the whole reply as its data.
            if (!isSuccess)
            {
                throw new HandlerException(HttpStatusCode.NotFound, resp, resp.errorMessage);
            }
            // The code takes the first entry, on the assumption that a successful guid lookup
            // returns at least one VM.
            AppMsg.VMStatusInfo vm = resp.vmStatusInfoList[0];
            // With activeMounts set, a missing mount list comes back as an empty list rather than
            // null. Without it, the whole VMStatusInfo is returned.
            return activeMounts ? vm.activeMounts ?? new List<IdaMsg.VMLiveMount>() : vm;
        }

        public IdaMsg.GetVirtualMachinesResp GetVirtualMachineList(IdaMsg.GetVirtualMachinesReq req, int userId, int localeId)
        {
            req.user = User(userId);
            return CVWebUtil.Send<IdaMsg.GetVirtualMachinesResp>(req);
        }

        public TMMsgMsg.JobResp PerformVMLiveMount(IdaMsg.VMAllocationPolicy policy, AppMsg.VMStatusInfo vm, ApiMsg.VMLiveMountReq req, int jobId, IdaMsg.VMTargetType targetType, int userId, int localeId)
        {
            // Only the VM's strGUID, the policy, the target type and the job id go into the
            // option, so vm must not be null.
            return PerformVMOperation(new TMMsgMsg.VMProvisioningOption
            {
                operationType = TMMsgMsg.VMOperationType.liveMount,
                vmGuid = vm.strGUID,
                vmAllocPolicy = policy,
                targetType = targetType,
                jobId = jobId
            }, userId, localeId);
        }

        public TMMsgMsg.JobResp PerformVMOperation(int userId, int localeId, string vmGuid, TMMsgMsg.VMOperationType operationType)
        {
            // A single VM is named by guid, with no group id set.
            return PerformVMOperation(new TMMsgMsg.VMProvisioningOption { operationType = operationType, vmGuid = vmGuid }, userId, localeId);
        }

        public TMMsgMsg.JobResp PerformVMOperation(TMMsgMsg.VMProvisioningOption option, int userId, int localeId)
        {
            // Any user already in the option is overwritten with the one built from userId.
            option.user = User(userId);
            return CVWebUtil.Send<TMMsgMsg.JobResp>(option);
        }

        public TMMsgMsg.JobResp PerformVMValidation(string vmGuid, int userId, int localeId)
        {
            // Validation of one VM: the option names the guid and leaves vmGroupId at 0.
            return PerformVMOperation(new TMMsgMsg.VMProvisioningOption { operationType = TMMsgMsg.VMOperationType.backupValidation, vmGuid = vmGuid }, userId, localeId);
        }

        public TMMsgMsg.JobResp PerformVMValidation(int vmGroupId, int userId, int localeId)
        {
            // Validation of a whole VM group: the option names the group id and leaves vmGuid
            // unset.
            return PerformVMOperation(new TMMsgMsg.VMProvisioningOption { operationType = TMMsgMsg.VMOperationType.backupValidation, vmGroupId = vmGroupId }, userId, localeId);
        }

        public bool IsBackupValidationEnabled(string vmGuid)
        {
            (AppMsg.VMStatusInfoResp resp, bool isSuccess) = GetVMStatusInfo(vmGuid, 0, 0);
            // The check short-circuits, so a failed lookup returns false without reading the VM
            // list. The lookup uses user 0 and locale 0.
            return isSuccess && resp.vmStatusInfoList[0].backupValidationEnabled;
        }

        public bool IsBackupValidationEnabled(int vmGroupId)
        {
            // The VM group id is sent as a subclient id inside a one-entry association.
            var association = new AppMsg.Associations { entity = new List<CvEntitiesMsg.SubClientEntity> { new CvEntitiesMsg.SubClientEntity { subclientId = vmGroupId } } };
            AppMsg.GetSubClientPropertiesResponse resp = new CVSubclient().GetSubclientProperties(association, 0, 0);
            // The flag is read from the first subclient only when errorCode is 0. Any error reads
            // as disabled.
            return resp.errorCode == 0 && resp.subClientProperties[0].backupValidationEnabled;
        }

        #endregion

        #region Virtual labs

        public IdaMsg.GetVMProvLabResp GetVMLabs(IdaMsg.GetVMProvLabReq req, int userId, int localeId)
        {
            // A null request becomes an empty lab query before the user is stamped.
            req ??= new IdaMsg.GetVMProvLabReq();
            req.user = User(userId);
            return CVWebUtil.Send<IdaMsg.GetVMProvLabResp>(req);
        }

        public IdaMsg.ManageVMProvLabResp ManageVMLab(IdaMsg.ManageVMProvLabReq req, int userId, int localeId)
        {
            req.user = User(userId);
            return CVWebUtil.Send<IdaMsg.ManageVMProvLabResp>(req);
        }

        #endregion

        public ApiMsg.GenericResp setElteraImpersonationCredentials(string login, string password)
        {
            // The login and password are sent exactly as given. Unlike the hypervisor update, the
            // password is not encrypted first.
            return CVWebUtil.Send<ApiMsg.GenericResp>(new AppMsg.SetImpersonationCredentialsReq { login = login, password = password });
        }

        #region vCloud Director

        public ApiMsg.VCloudDirectorContentManageResponse VCloudDirectorContentManage(ApiMsg.VCloudDirectorContentManageRequest request)
        {
            // Passes the request straight through. A null request makes Send throw
            // ParameterException.
            return CVWebUtil.Send<ApiMsg.VCloudDirectorContentManageResponse>(request);
        }

        public ApiMsg.GenericResp VCloudDirectorMetadata(ApiMsg.VCDMetadata request)
        {
            return CVWebUtil.Send<ApiMsg.GenericResp>(request);
        }

        #endregion
    }
}
