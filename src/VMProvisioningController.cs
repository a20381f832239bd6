using System;
using System.Net;
using System.Diagnostics.CodeAnalysis;
using GALLANIX.WebServer.Handlers;
using Microsoft.AspNetCore.Mvc;
using System.Web;
using Newtonsoft.Json;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// This class provides methods to manage Virtual machine provisioning operations.
    /// </summary>
    public class VMProvisioningController : CVControllerBase
    {
        /// <summary>
        /// This is filled once per controller instance from the session in the constructor, and
        /// every handler call below runs as this user.
        /// </summary>
        private int LoggedInUserId;

        private int CurrentLocaleId;

        private readonly System.IServiceProvider provider;

        private readonly CVWebHandlerVMManagement vmManagement;

        /// <summary>
        /// Class constructor method.
        /// </summary>
        /// <param name="provider"></param>
        public VMProvisioningController(System.IServiceProvider provider) : base(provider)
        {
            this.provider = provider;
            Guid sessionId;
            string userName;

            // Populate the informations.
            WebSessionInfo.GetLoggedInUserInfo(out sessionId, out LoggedInUserId, out userName);
            // The locale is captured at construction and passed to each handler call, so responses
            // are localized for the session's locale.
            CurrentLocaleId = WebSessionInfo.LocaleId;

            vmManagement = new CVWebHandlerVMManagement();
        }

        #region VM Policy API methods

        /// <summary>
        /// This method calls CVWebHandlerVMManagement and fetches the list of VM allocation policies in JSON format
        /// </summary>
        /// <returns>It returns JSON response</returns>
        [HttpGet("VMAllocationPolicy")]
        public IActionResult GetVMAllocationPoliciesList()
        {
            IdaMsg.GetVMPolicyResp vMPolicyResponse = new();

            try
            {
                IdaMsg.GetVMPolicyReq req = new();
                req.user = new CvEntitiesMsg.UserEntity();
                req.user.userId = LoggedInUserId;

                if (GetQueryString().Length > 0)
                {
                    int policyId = GetConvertParameter<int>("policyId", 0, "GetVMAllocationPoliciesList");
                    req.policyid = policyId;

                    bool deep = GetConvertParameter<bool>("deep", false, "GetVMAllocationPoliciesList");
                    req.deep = deep;

                    bool showDisabled = GetConvertParameter<bool>("showDisabled", true, "GetVMAllocationPoliciesList");
                    req.showDisabled = showDisabled;

                    bool checkUserAssociation = GetConvertParameter<bool>("checkUserAssociation", true, "GetVMAllocationPoliciesList");
                    req.checkUserAssociation = checkUserAssociation;

                    int vendor = GetConvertParameter<int>("vendor", (int)CommonMsg.VSVendor.vsNone, "GetVMAllocationPoliciesList");
                    req.vendor = (CommonMsg.VSVendor)vendor;

                    int flags = GetConvertParameter<int>("flags", 1, "GetVMAllocationPoliciesList");
                    req.flags = flags;

                    bool labTemplatesOnly = GetConvertParameter<bool>("labTemplatesOnly", false, "GetVMAllocationPoliciesList");
                    req.labTemplatesOnly = labTemplatesOnly;

                    bool showResourceGroupPolicy = GetConvertParameter<bool>("showResourceGroupPolicy", false, "GetVMAllocationPoliciesList");
                    req.showResourceGroupPolicy = showResourceGroupPolicy;

                    bool showNonResourceGroupPolicy = GetConvertParameter<bool>("showNonResourceGroupPolicy", true, "GetVMAllocationPoliciesList");
                    req.showNonResourceGroupPolicy = showNonResourceGroupPolicy;

                    bool isoEnabledOnly = GetConvertParameter<bool>("isoEnabledOnly", false, "GetVMAllocationPoliciesList");
                    req.isoEnabledOnly = isoEnabledOnly;
                }

                vMPolicyResponse = vmManagement.GetVMPolicyList(req, LoggedInUserId);

            }
            catch (Exception exp)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, exp, "GetVMAllocationPoliciesList");
                // Remove(13) keeps only the first 13 characters of the flattened stack trace, and
                // it throws if the trace is shorter than that.
                throw new HandlerException(HandlerError.ERROR_GENERIC_1, -1, string.Format("Unexpected error : {0} at {1}", exp.Message, exp.StackTrace.Replace('\n', ' ').Remove(13)), null, "GetVMAllocationPoliciesList");
            }

            return Ok(vMPolicyResponse);
        }

        /// <summary>
        /// This method calls CVWebHandlerVMManagement and fetches the list of VM allocation policies in JSON format
        /// </summary>
        /// <param name="req">request object of IdaMsg.GetVMPolicyReq</param>
        /// <returns>It returns JSON response</returns>
        [HttpPost("GetVMAllocationPolicies")]
        public IActionResult GetVMAllocationPolicies([FromBody] IdaMsg.GetVMPolicyReq req)
        {
            return Ok(vmManagement.ProcessGetVMAllocationReq(req, LoggedInUserId, CurrentLocaleId));
        }

        /// <summary>
        /// This method calls CVWebHandlerVMManagement and fetches VM policy details of given policy id in JSON format
        /// </summary>
        /// <returns>It returns JSON response</returns>
        [HttpGet("VMAllocationPolicy/{policyId}")]
        public IActionResult GetVMAllocationPolicyDetails(int policyId)
        {
            IdaMsg.GetVMPolicyResp vMPolicyResponse = new();

            try
            {
                // The route value is read again through the conversion helper so that a bad id
                // gets the helper's own validation message.
                int inPolicyId = GetConvertParameter<int>("policyId", 0, "GetVMAllocationPolicyDetails");
                // The name is passed as null, so only the id selects the policy, and
                // CreateVMPolicyReq always asks for the deep form.
                vMPolicyResponse = vmManagement.GetVMPolicyList(this.CreateVMPolicyReq(LoggedInUserId, inPolicyId, null), LoggedInUserId);

            }
            catch (Exception exp)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, exp, "GetVMAllocationPolicyDetails");
                throw new HandlerException(HandlerError.ERROR_GENERIC_1, -1, string.Format("Unexpected error : {0} at {1}", exp.Message, exp.StackTrace.Replace('\n', ' ').Remove(13)), null, "GetVMAllocationPolicyDetails");
            }

            return Ok(vMPolicyResponse);
        }

        /// <summary>
        /// This method creates VM policy based on the given details and returns policyId if success
        /// </summary>
        /// <returns>VMAllocationPolicyResp</returns>
        [HttpPost("VMAllocationPolicy")]
        public IActionResult CreateVMAllocationPolicy([FromBody][AllowNull] IdaMsg.VMAllocationPolicyReq req)
        {
            // Null-checking added after the FromBody to 
            // maintain the implicit model validation triggering function
            if (req == null)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, "Unsupported input request passed.", "CreateVMAllocationPolicy");
                throw new HandlerException(HttpStatusCode.BadRequest, "Unsupported input request passed.");
            }

            // Creation operation. Set the operation type explicitly as well.
            req.action = IdaMsg.VMPolicyAction.VMPOLICY_CREATE;

            (IdaMsg.VMAllocationPolicyResp policyResponse, bool isSuccess)
                = vmManagement.ProcessVMAllocationPolicyReq(req, LoggedInUserId, CurrentLocaleId);

            if (!isSuccess) {
                // A handler failure returns 500 with the handler's response body, so the client
                // still gets the error details.
                return StatusCode(500, policyResponse);
            }

            return Ok(policyResponse);
        }

        /// <summary>
        /// This method updates VM policy based on the policyid and given details of VM policy in the request payload
        /// </summary>
        /// <returns>IActionResult</returns>
        [HttpPut("VMAllocationPolicy/{policyId}")]
        public IActionResult UpdateVMAllocationPolicy(int policyId, [FromBody][AllowNull] IdaMsg.VMAllocationPolicyReq req)
        {
            // The reason for the explicit conversion of the parameter is to maintain the 
            // current validation step to keep the same output message.
            GetConvertParameter<int>("policyId", 0, "UpdateVMAllocationPolicy");

            // Null-checking added after the FromBody to 
            // maintain the implicit model validation triggering function
            if (req == null)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, "Unsupported input request passed.", "UpdateVMAllocationPolicy");
                throw new HandlerException(HttpStatusCode.BadRequest, "Unsupported input request passed.");
            }

            // The action is forced to update, whatever the body contains.
            req.action = IdaMsg.VMPolicyAction.VMPOLICY_UPDATE;
            if (req.policy == null) {
                // An empty policy and entity are created when missing so that the route id can
                // always be stored.
                req.policy = new IdaMsg.VMAllocationPolicy();
            }
            
            if (req.policy.entity == null) {
                req.policy.entity = new CvEntitiesMsg.VMAllocationPolicyEntity();
            }
            // The id in the route always wins over any id given in the body.
            req.policy.entity.vmAllocPolicyId = policyId;

            (IdaMsg.VMAllocationPolicyResp policyResponse, bool isSuccess) 
                = vmManagement.ProcessVMAllocationPolicyReq(req, LoggedInUserId, CurrentLocaleId);

            if (!isSuccess) {
                return StatusCode(500, policyResponse);
            }

            return Ok(policyResponse);
        }

        /// <summary>
        /// This method deletes VM policy based on the policyId
        /// </summary>
        /// <returns>IActionResult</returns>
        [HttpDelete("VMAllocationPolicy/{policyId}")]
        public IActionResult DeleteVMAllocationPolicy(int policyId)
        {
            // The reason for the explicit conversion of the parameter is to maintain the 
            // current validation step to keep the same output message.
            GetConvertParameter<int>("policyId", 0, "DeleteVMAllocationPolicy");

            // A delete needs only the action and the policy id, so the request is built from the
            // route alone and no body is read.
            IdaMsg.VMAllocationPolicyReq req = new();
            req.action = IdaMsg.VMPolicyAction.VMPOLICY_DELETE;
            req.policy = new IdaMsg.VMAllocationPolicy();
            req.policy.entity = new CvEntitiesMsg.VMAllocationPolicyEntity();
            req.policy.entity.vmAllocPolicyId = policyId;

            (IdaMsg.VMAllocationPolicyResp policyResponse, bool isSuccess) 
                = vmManagement.ProcessVMAllocationPolicyReq(req, LoggedInUserId, CurrentLocaleId);

            if (!isSuccess) {
                return StatusCode(500, policyResponse);
            }

            return Ok(policyResponse);
        }

        #endregion

        /// <summary>
        /// This method fetched the vendor VM templates listed against the given vendor address.
        /// </summary>
        /// <param name="req"></param>
        /// <returns>returns</returns>
        [HttpPost("GetVMTemplateListReq")]
        public IActionResult GetVMTemplateListReq([FromBody][AllowNull] IdaMsg.GetVMTemplateListReq req)
        {
            // Null-checking added after the FromBody to 
            // maintain the implicit model validation triggering function
            if (req == null)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, "Unsupported input request passed.", "GetVMTemplateListReq");
                throw new HandlerException(HttpStatusCode.BadRequest, "Unsupported input request passed.");
            }

            return Ok(vmManagement.ProcessGetVMTemplateListReq(req, LoggedInUserId, CurrentLocaleId));
        }

        /// <summary>
        /// This method calls CVWebHandlerVMManagement and livemounts a VM to build a VM with the data present on the recovery points 
        /// </summary>
        /// <returns></returns>
        [HttpPost("/v2/vsa/vm/{vmGUID}/livemount")]
        public IActionResult PerformVMLiveMount(string vmGUID, ApiMsg.VMLiveMountReq vMLiveMountReq)
        {
            try
            {
                // The value is read through the conversion helper for its validation message. The
                // handler lookup below uses the raw route value vmGUID, while the checked value is
                // used for logging and is stored on the status info.
                string inVMGuid = GetConvertParameter<string>("vmGUID", "PerformVMLiveMount");
                Logger.Write(GALLANIX.WebServer.Services.Severity.Informational, "Proceeding livemount operation for [" + inVMGuid + "]", "PerformVMLiveMount");
                // first check the vendor details for the given vm guid
                (AppMsg.VMStatusInfoResp vMStatusInfoResp, bool isSuccess) = vmManagement.GetVMStatusInfo(vmGUID, LoggedInUserId, CurrentLocaleId);
                // The vendor has to be known before mounting, so a failed status lookup stops the
                // operation with the handler's response and a 500.
                if (!isSuccess) {
                    return StatusCode(500, vMStatusInfoResp);
                }
                // Only the first entry of the status list is used; an empty list gives null.
                AppMsg.VMStatusInfo vMStatusInfo = this.ParseVMStatusInfo(vMStatusInfoResp, inVMGuid);
                // A missing status entry falls back to vsNone, which is rejected like any other
                // unsupported vendor.
                if (!isVendorSupportedForLiveMount(vMStatusInfo?.vendor ?? CommonMsg.VSVendor.vsNone))
                {
                    return StatusCode(400, "VM guid [" + inVMGuid + "] hypervisor type is not supported for live mount operation") ;
                }
                IdaMsg.VMTargetType vmType = IdaMsg.VMTargetType.VM_TARGET_DEFAULT;
                IdaMsg.VMAllocationPolicy policyDetails = null;

                // The job id is always 0 when it is passed on from this endpoint.
                int jobId = 0;
                if (vMLiveMountReq != null)
                {
                    if (!string.IsNullOrEmpty(vMLiveMountReq.policyName))
                    {
                        // Naming a policy switches the target from the default to an image target.
                        // GetVMPolicyDetails throws when the name does not resolve to a policy.
                        vmType = IdaMsg.VMTargetType.VM_TARGET_IMAGE;
                        // Get VM policy details
                        policyDetails = this.GetVMPolicyDetails(vMLiveMountReq.policyName, LoggedInUserId);
                    }
                }
                // Adding check to continue from here if policyDetails are isNull and for rp and datastore it will be applied at the operation phase.
                if ((policyDetails != null) && (!policyDetails.isLiveMountEnabled))
                {
                    if ((policyDetails.entity == null) || (policyDetails.entity.policyType != CvEntitiesMsg.VMAllocationPolicyType.VPT_NEW_VM))
                    {
                        return StatusCode(400, "VM Policy [" + vMLiveMountReq?.policyName + "] did not enabled with live mount option");
                    }
                }

                return Ok(vmManagement.PerformVMLiveMount(policyDetails, vMStatusInfo, vMLiveMountReq, jobId, vmType, LoggedInUserId, CurrentLocaleId));
            }
            catch (HandlerException exp)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, exp, "PerformVMLiveMount");
                // Only HandlerException is caught here, and other exceptions propagate unchanged.
                throw new HandlerException(HandlerError.ERROR_GENERIC_1, -1, string.Format("Unexpected error : {0} at {1}", exp.Message, exp.StackTrace.Replace('\n', ' ').Remove(13)), null, "PerformVMLiveMount");
            }
        }

        /// <summary>
        /// This method calls CVWebHandlerVMManagement and liveunmounts a VM to build a VM with the data present on the recovery points
        /// </summary>
        /// <returns></returns>
        [HttpPost("v2/vsa/vm/{vmGUID}/liveunmount")]
        public IActionResult PerformVMLiveUnMount(string vmGUID)
        {
            string inVMGuid = GetConvertParameter<string>("vmGUID", "PerformVMLiveUnMount");
            Logger.Write(GALLANIX.WebServer.Services.Severity.Informational, "Proceeding liveunmount operation for [" + inVMGuid + "]", "PerformVMLiveUnMount");

            // Unmount goes through the generic VM operation path with the liveUnMount type.
            return Ok(vmManagement.PerformVMOperation(LoggedInUserId, CurrentLocaleId, inVMGuid, TMMsgMsg.VMOperationType.liveUnMount));
        }

        [HttpGet("v2/vsa/vm/{vmGUID}/activemounts")]
        public IActionResult GetActiveLiveMounts(string vmGUID)
        {
            string inVMGuid = GetConvertParameter<string>("vmGUID", "GetActiveLiveMounts");
            Logger.Write(GALLANIX.WebServer.Services.Severity.Informational, "Proceeding to collect activemounts list for [" + inVMGuid + "]", "GetActiveLiveMounts");

            // The final true argument makes the detail lookup serve the active mounts list for
            // this VM.
            return Ok(vmManagement.GetVirtualMachineDetails(LoggedInUserId, CurrentLocaleId, inVMGuid, true));
        }

        /// <summary>
        /// This method fetches the virtual lab information based the request.
        /// </summary>
        /// <returns>returns</returns>
        [HttpPost("GetVMLabs")]
        public IActionResult GetVMLabs([FromBody] IdaMsg.GetVMProvLabReq request)
        {
            return Ok(vmManagement.GetVMLabs(request, LoggedInUserId, CurrentLocaleId));
        }

        /// <summary>
        /// This method perform Virtual Lab management operations adn return the result
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("ManageVMLab")]
        public IActionResult ManageVMLab([FromBody] IdaMsg.ManageVMProvLabReq request)
        {
            return Ok(vmManagement.ManageVMLab(request, LoggedInUserId, CurrentLocaleId));
        }

        /// <summary>
        /// This method perform VirtualMachine operations and return the result
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost("VMOperation")]
        public IActionResult VMOperation([FromBody] TMMsgMsg.VMProvisioningOption request)
        {
            return Ok(vmManagement.PerformVMOperation(request, LoggedInUserId, CurrentLocaleId));
        }

        /// <summary>
        /// This method returns a list of virtual machines and their details
        /// this is a secured API that will check the authorization to retrieve the details.
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [HttpPost("getVirtualMachineList")]
        public IActionResult GetVirtualMachineList([FromBody] IdaMsg.GetVirtualMachinesReq req)
        {
            IdaMsg.GetVirtualMachinesResp resp = null;
            
            try
            {
                // A null body is logged and answered with 200 and a null body, not with a 400.
                if (req == null)
                {
                    Logger.Write(GALLANIX.WebServer.Services.Severity.Error, "Invalid Request", "GetVirtualMachineList");
                    return Ok(resp);
                }
                
                resp = vmManagement.GetVirtualMachineList(req, LoggedInUserId, CurrentLocaleId);
            }
            catch (Exception exp)
            {
                // Errors are logged and passed on, so the client gets the error's status.
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, exp, "GetVirtualMachineList");
                throw;
            }
            return Ok(resp);
        }

        [HttpPost("v2/vsa/vm/{vmGUID}/backupvalidation")]
        public IActionResult PerformVMValidation(string vmGUID)
        {
            try
            {
                string inVMGuid = GetConvertParameter<string>("vmGUID", "PerformVMValidation");
                // A null guid skips the enabled check and goes straight to validation.
                if ((inVMGuid != null) && (!this.IsBackupValidationEnabled(inVMGuid)))
                {
                    return this.StatusCode(400, "Backup validation option is not enabled");
                }

                Logger.Write(GALLANIX.WebServer.Services.Severity.Informational, "Proceeding Backup validation operation for client [" + inVMGuid + "]", "PerformVMValidation");

                return Ok(vmManagement.PerformVMValidation(inVMGuid, LoggedInUserId, CurrentLocaleId));
            }
            catch (HandlerException exp)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, exp, "PerformVMValidation");
                throw new HandlerException(HandlerError.ERROR_GENERIC_1, -1, string.Format("Unexpected error : {0} at {1}", exp.Message, exp.StackTrace.Replace('\n', ' ').Remove(13)), null, "PerformVMValidation");
            }
        }

        [HttpPost("v2/vsa/vmgroups/{vmGroupId}/backupvalidation")]
        public IActionResult PerformVMValidationOnVMGroup(int vmGroupId)
        {
            try
            {
                int inVMGroupId = GetConvertParameter<int>("vmGroupId", 0, "PerformVMValidationOnVMGroup");
                // The enabled check uses the raw route value, while the converted value is used
                // for everything else. A group id of 0 skips the check.
                if ((vmGroupId != 0) && (!this.IsBackupValidationEnabled(inVMGroupId)))
                {
                    return this.StatusCode(400, string.Format("Backup validation option is not enabled for VMGroup [{0}] ", inVMGroupId));
                }

                Logger.Write(GALLANIX.WebServer.Services.Severity.Informational, string.Format("Proceeding Backup validation operation for VMGroup [{0}]", inVMGroupId), "PerformVMValidationOnVMGroup");
                
                // The int overload validates a whole VM group, unlike the string overload, which
                // validates a single VM.
                return Ok(vmManagement.PerformVMValidation(inVMGroupId, LoggedInUserId, CurrentLocaleId));
            }
            catch (HandlerException exp)
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, exp, "PerformVMValidationOnVMGroup");
                throw new HandlerException(HandlerError.ERROR_GENERIC_1, -1, string.Format("Unexpected error : {0} at {1}", exp.Message, exp.StackTrace.Replace('\n', ' ').Remove(13)), null, "PerformVMValidationOnVMGroup");
            }
        }

        /// <summary>
        /// This method sets impersonation credentials
        /// </summary>
        /// <returns></returns>
        [HttpPut("ElteraImpersonation")]
        public IActionResult SetElteraCredentials()
        {
            (string login, string password, _) = GetConvertCredentials(CredentialsExpectedTokens.LoginPasswordDomain, "login", "password", "domainName", "SetElteraCredentials");
            return Ok(vmManagement.setElteraImpersonationCredentials(login, password));
        }

        #region VCloudContent/Manage
        /// <summary>
        /// This method calls CVWebHandlerVMManagement to manage vCloud Director content
        /// </summary>
        /// <returns>It returns the content manage response</returns>
        [HttpPut("v2/vsa/vCD/Content/Manage")]
        public IActionResult VCloudDirectorContentManage([FromBody] ApiMsg.VCloudDirectorContentManageRequest request)
        {
            // A new handler instance is created here instead of using the shared vmManagement
            // field.
            ApiMsg.VCloudDirectorContentManageResponse response = new CVWebHandlerVMManagement().VCloudDirectorContentManage(request);

            return Ok(response);
        }
        #endregion

        #region Add Metadata
        /// <summary>
        /// This method calls CVWebHandlerVMManagement to add metadata to the object based on its type.
        /// </summary>
        /// <param name="request">received request from POST call.</param>
        /// <returns>It returns HttpStatusCode.Accepted</returns>
        [HttpPost("v2/vsa/vCD/metadata")]
        public IActionResult VCloudDirectorMetadata([FromBody] ApiMsg.VCDMetadata request)
        {
            ApiMsg.GenericResp response = new CVWebHandlerVMManagement().VCloudDirectorMetadata(request);
            // 202 Accepted is returned no matter what the handler's response contains.
            return StatusCode((int)HttpStatusCode.Accepted, response);
        }
        #endregion

        [NonAction]
        public bool IsBackupValidationEnabled(string vmGUID) => vmManagement.IsBackupValidationEnabled(vmGUID);
        [NonAction]
        public bool IsBackupValidationEnabled(int vmGroupId) => vmManagement.IsBackupValidationEnabled(vmGroupId);

        [NonAction]
        public string GetQueryString()
        {
            if (!HttpContext.Request.QueryString.HasValue) {
                return string.Empty;
            }

            // The query string is reshaped into bracketed pairs, for example ?a=1&b=2 becomes
            // [a=1][b=2. The only use here is a test for emptiness.
            return HttpContext.Request.QueryString.ToString().Replace("&", "][").Replace('?', '[');
        }

        [NonAction]
        public IdaMsg.GetVMPolicyReq CreateVMPolicyReq(int userId, int policyId, string policyName)
        {
            IdaMsg.GetVMPolicyReq req = new();
            req.user = new CvEntitiesMsg.UserEntity();
            req.user.userId = userId;
            // Deep is always requested, so the lookups made by name or id get full policy details.
            req.deep = true;
            req.policyid = policyId;

            if (!string.IsNullOrEmpty(policyName))
            {
                req.policyName = policyName;
            }
            
            return req;
        }

        [NonAction]
        public AppMsg.VMStatusInfo ParseVMStatusInfo(AppMsg.VMStatusInfoResp vMStatusInfoResp, string vmGUID)
        {
            // Only the first entry is used, or null for an empty list. The guid is then set to the
            // guid the caller asked for, and this changes the object held in the response list.
            AppMsg.VMStatusInfo vMStatusInfo = vMStatusInfoResp.vmStatusInfoList?.Count > 0 ? vMStatusInfoResp.vmStatusInfoList[0] : null;
            if (vMStatusInfo != null) vMStatusInfo.strGUID = vmGUID;
            return vMStatusInfo;
        }

        [NonAction]
        public bool isVendorSupportedForLiveMount(CommonMsg.VSVendor vendor)
        {
            bool isVendorSupported = false;

            if ((vendor == CommonMsg.VSVendor.vsVMware) || (vendor == CommonMsg.VSVendor.vsHyperV))
            {
                isVendorSupported = true;
            }
            else
            {
                isVendorSupported = false;
            }
            return isVendorSupported;
        }

        [NonAction]
        public IdaMsg.VMAllocationPolicy GetVMPolicyDetails(string policyName, int userId)
        {
            IdaMsg.GetVMPolicyResp vMPolicyResponse = vmManagement.GetVMPolicyList(this.CreateVMPolicyReq(userId, 0, policyName), userId);

            if (vMPolicyResponse == null || (vMPolicyResponse.iserrorRespSet) || (!vMPolicyResponse.ispolicySet || vMPolicyResponse.policy.Count == 0))
            {
                throw new HandlerException(HandlerError.ERROR_GENERIC_1, -1, "Policy [" + policyName + "] details not found", null, "GetVMPolicyDetails");
            }

            // When several policies match the name, only the first one is used.
            return vMPolicyResponse.policy[0];
        }
    }
}
