/*
 * Exposes HTTP endpoints for virtual machine protection: disaster-recovery operations on single
 * VMs and replication groups, VM group backup and restore, backup-copy status queries, hypervisor
 * and access-node listings, inventory and guest-content browsing, DR group management and Hedvig
 * datastore operations. Each action reads its inputs from the route, query string, headers or
 * body. Most actions then build a fresh CVWebHandlerVMManagement, CVJob, CVClient or CVSubclient,
 * or take an ICVIDAEntityDbContext from the service provider, and return the result wrapped in Ok.
 * The logged-in user id and locale id are captured once in the constructor and passed to most of
 * these calls. Private helpers at the end turn the paging and sorting request headers into tuples
 * for the VM listing and inventory browse actions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Controllers.Impl;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// A controller whose actions are mostly thin adapters: they normalise request parameters and
    /// forward them to a handler or database service. The parameter and header readers it calls
    /// (GetConvertParameter, GetConvertHeaderValue, GetConvertCredentials, GetQueryParameters,
    /// GetEntityCacheFilterParams) and Logger come from the base class. The handler objects are
    /// created per call, so no handler state carries over between requests.
    /// </summary>
    public class VirtualizationController : IDAEntityControllerBase
    {
        /// <summary>
        /// User id of the session that made the request. It is read once when the controller is
        /// constructed, and the handler and database calls below use it to scope their results to
        /// that user.
        /// </summary>
        private int LoggedInUserId;
        /// <summary>
        /// Locale id of the session, captured at construction and passed to handlers, which take it
        /// as an int or, for the inventory call, as a uint.
        /// </summary>
        private int CurrentLocaleId;
        /// <summary>
        /// Service provider from dependency injection, kept so that the listing actions can resolve
        /// ICVIDAEntityDbContext without going through HttpContext.
        /// </summary>
        private IServiceProvider provider;
        /// <summary>
        /// Session data is read here, in the constructor, so both fields hold their values before
        /// any action runs; the session id and user name are read as well but only the user id is
        /// kept.
        /// </summary>
        public VirtualizationController(IServiceProvider provider) : base(provider)
        {
            this.provider = provider;
            int userId = 0;
            Guid sessionId = Guid.Empty;
            string userName = String.Empty;
            WebSessionInfo.GetLoggedInUserInfo(out sessionId, out userId, out userName);
            this.LoggedInUserId = userId;
            this.CurrentLocaleId = WebSessionInfo.LocaleId;
        }

        #region Virtualization 
        /// <summary>
        /// Starts a test failover of one VM. The body is optional and may be null, and it is passed
        /// through unchanged together with the dr_test_failover orchestration type.
        /// </summary>
        [HttpPost("/v2/vsa/vm/{vmGuid}/testfailover")]
        public IActionResult PerformVmTestFailOver(string vmGuid, [FromBody][AllowNull] ApiMsg.DRVMOperationRequest vmOperationRequest = null)
        {
            var resp = new CVWebHandlerVMManagement().PerformDRVMOperationRequest(vmOperationRequest, TMMsgMsg.DROrchestrationType.dr_test_failover, vmGuid, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// Starts a failover of one VM. The orchestration type stays dr_failover unless the body
        /// sets failoverType to a valid VMOperationType that equals cross_hypervisor_failover. Any
        /// other valid type still runs as a plain failover, and a type that fails to parse is
        /// rejected before the handler is called.
        /// </summary>
        [HttpPost("/v2/vsa/vm/{vmGuid}/failover")]
        public IActionResult PerformVmFailover(string vmGuid, [FromBody][AllowNull] ApiMsg.DRVMOperationRequest vmOperationRequest = null)
        {
            var handler = new CVWebHandlerVMManagement();
            //if not specified or defaults to empty, we wont pass so set as Failover
            TMMsgMsg.DROrchestrationType drOrchestrationType = TMMsgMsg.DROrchestrationType.dr_failover;
            object resp;
            if (vmOperationRequest?.isfailoverTypeSet == true)
            {
                // The name is parsed case-insensitively, so "Cross_Hypervisor_Failover" matches.
                // It is accepted if the parsed value is a defined member or if its string form
                // contains a comma, which is how a combination of flag members prints. The
                // non-short-circuit | evaluates both checks.
                TMMsgMsg.VMOperationType type;

                //Checks if enum type is valid.
                if ((Enum.TryParse(vmOperationRequest.failoverType, true, out type) &&
                    Enum.IsDefined(typeof(TMMsgMsg.VMOperationType), type) |
                                   (type.ToString().Contains(",")))) //Check if enum is bitmap or multiple enums
                {
                    // Only this one type changes the orchestration; a valid but different type
                    // falls through with dr_failover.
                    if (type == TMMsgMsg.VMOperationType.cross_hypervisor_failover)
                    {
                        drOrchestrationType = TMMsgMsg.DROrchestrationType.dr_cross_hypervisor_failover;
                    }
                }
                else
                {
                    // Gives the rejected text back to the caller and writes it to the log, then
                    // ends the request with status 400 through HandlerException.
                    var err = string.Format("Replication type {0} is invalid.", vmOperationRequest.failoverType);
                    Logger.Write(Severity.Error, err, "PerformVmFailover");
                    throw new HandlerException(HttpStatusCode.BadRequest, err);
                }
            }
            // The body is forwarded as received, even when failoverType was not set or the body is
            // null.
            resp = handler.PerformDRVMOperationRequest(vmOperationRequest, drOrchestrationType, vmGuid, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// Starts a failback of one VM, with the same optional-body pattern as the failover
        /// actions.
        /// </summary>
        [HttpPost("/v2/vsa/vm/{vmGuid}/failback")]
        public IActionResult PerformVmFailback(string vmGuid, [FromBody][AllowNull] ApiMsg.DRVMOperationRequest vmOperationRequest = null)
        {
            var resp = new CVWebHandlerVMManagement().PerformDRVMOperationRequest(vmOperationRequest, TMMsgMsg.DROrchestrationType.dr_failback, vmGuid, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// The testboot route maps to the dr_deep_replication orchestration type, not to a
        /// test-failover type.
        /// </summary>
        [HttpPost("/v2/vsa/vm/{vmGuid}/testboot")]
        public IActionResult PerformVmTestboot(string vmGuid, [FromBody][AllowNull] ApiMsg.DRVMOperationRequest vmOperationRequest = null)
        {
            var resp = new CVWebHandlerVMManagement().PerformDRVMOperationRequest(vmOperationRequest, TMMsgMsg.DROrchestrationType.dr_deep_replication, vmGuid, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// Starts replication for one VM through a separate handler method that takes no
        /// orchestration type.
        /// </summary>
        [HttpPost("/v2/vsa/vm/{vmGuid}/replicate")]
        public IActionResult ReplicateVM(string vmGuid, [FromBody][AllowNull] ApiMsg.DRVMOperationRequest vmOperationRequest = null)
        {
            var resp = new CVWebHandlerVMManagement().PerformDRVMReplicationRequest(vmOperationRequest, vmGuid, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// The four replication-group routes differ only in the TaskOpType they pass: disable,
        /// enable, delete and run now. Each one gets the group id from the route.
        /// </summary>
        [HttpPost("/v2/vsa/replicationgroup/{replicationGroupId}/disable")]
        public IActionResult DisableReplicationGroup(int replicationGroupId)
        {
            var resp = new CVWebHandlerVMManagement().PerformReplicationGroupOperation(TMMsgMsg.TaskOpType.taskOpDisable, replicationGroupId, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }
        
        /// <summary>
        /// Re-enables a replication group with taskOpEnable.
        /// </summary>
        [HttpPost("/v2/vsa/replicationgroup/{replicationGroupId}/enable")]
        public IActionResult EnableReplicationGroup(int replicationGroupId)
        {
            var resp = new CVWebHandlerVMManagement().PerformReplicationGroupOperation(TMMsgMsg.TaskOpType.taskOpEnable, replicationGroupId, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// Deletes a replication group with taskOpDelete; this route is bound to HTTP DELETE.
        /// </summary>
        [HttpDelete("/v2/vsa/replicationgroup/{replicationGroupId}/delete")]
        public IActionResult DeleteReplicationGroup(int replicationGroupId)
        {
            var resp = new CVWebHandlerVMManagement().PerformReplicationGroupOperation(TMMsgMsg.TaskOpType.taskOpDelete, replicationGroupId, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// Runs replication for the group immediately with taskOpRunNow.
        /// </summary>
        [HttpPost("/v2/vsa/replicationgroup/{replicationGroupId}/replicate")]
        public IActionResult RunReplicationGroup(int replicationGroupId)
        {
            var resp = new CVWebHandlerVMManagement().PerformReplicationGroupOperation(TMMsgMsg.TaskOpType.taskOpRunNow, replicationGroupId, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// Starts a backup of a whole VM group, identified by its route id.
        /// </summary>
        [HttpPost("/v2/vsa/vmgroup/{vmGroupId}/backup")]
        public IActionResult BackupVMGroup(int vmGroupId)
        {
            var resp = new CVWebHandlerVMManagement().PerformVMGroupBackup(vmGroupId,  this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(resp);
        }

        /// <summary>
        /// Recovers a VM group through the out-of-place full-VM restore path. The VM guid argument
        /// is null and the group id is passed instead, so the handler acts on the group rather than
        /// on one VM.
        /// </summary>
        [HttpPost("v2/vsa/vmgroup/{vmGroupId}/recover")]
        public IActionResult RecoverVMGroup(int vmGroupId, [FromBody][AllowNull] ApiMsg.VMRestoreReq vMRestoreReq = null)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            NameValueCollection queryParams = new NameValueCollection();
            // Added so the out-of-place restore takes the same VM-browse request path that the
            // single-VM recover action sets up.
            queryParams.Add("vsDiskBrowse", "true");
            var resp = vMWebHandler.PerformFullVMRestoreOutplace(vMRestoreReq, queryParams, null, vmGroupId);
            return Ok(resp);
        }


        #region VSA Backup History

        /// <summary>
        /// Each backup-copy-status action fills a different field of JobGetIndexInfoReq to choose
        /// its scope: this one uses jobId, and the others use a VM-source subclient, a VM-source
        /// client or a VM client. All of them set getBackupCopyInfo.
        /// </summary>
        [HttpGet("/v2/vsa/job/{jobId}/backupcopystatus")]
        public IActionResult GetVSABackupCopyStatusForJob(int jobId, [FromQuery]int fromTime = 0, [FromQuery]int toTime = 0)
        {
            var getJobReq = new JobManagerMsg.JobGetIndexInfoReq()
            {
                jobId = jobId,
                getBackupCopyInfo = true
            };
            var responseData = new CVJob().GetVSABackupCopyStatusHandler(getJobReq, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(responseData);
        }

        /// <summary>
        /// Scope is a VM group: the group id goes into vmSourceClient.subclientId.
        /// </summary>
        [HttpGet("/v2/vsa/vmgroup/{vmGroupId}/backupcopystatus")]
        public IActionResult GetVSABackupCopyStatusForVMGroup(int vmGroupId, [FromQuery]int fromTime = 0, [FromQuery]int toTime = 0)
        {
            var getJobReq = new JobManagerMsg.JobGetIndexInfoReq()
            {
                vmSourceClient = new CvEntitiesMsg.GenericEntity
                {
                    subclientId = vmGroupId
                },
                getBackupCopyInfo = true
            };
            var responseData = new CVJob().GetVSABackupCopyStatusHandler(getJobReq, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(responseData);

        }

        /// <summary>
        /// Scope is a hypervisor: the route id goes into vmSourceClient.clientId.
        /// </summary>
        [HttpGet("/v2/vsa/hypervisor/{clientId}/backupcopystatus")]
        public IActionResult GetVSABackupCopyStatusForClient(int clientId, [FromQuery]int fromTime = 0, [FromQuery]int toTime = 0)
        {
            var getJobReq = new JobManagerMsg.JobGetIndexInfoReq()
            {
                vmSourceClient = new CvEntitiesMsg.GenericEntity
                {
                    clientId = clientId
                },
                getBackupCopyInfo = true
            };
            var responseData = new CVJob().GetVSABackupCopyStatusHandler(getJobReq, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(responseData);
        }

        /// <summary>
        /// Scope is a single VM: the route id goes into vmClient.clientId rather than
        /// vmSourceClient, which distinguishes it from the hypervisor variant.
        /// </summary>
        [HttpGet("/v2/vsa/vm/{clientId}/backupcopystatus")]
        public IActionResult GetVSABackupCopyStatusForVM(int clientId, [FromQuery]int fromTime = 0, [FromQuery]int toTime = 0)
        {
            var getJobReq = new JobManagerMsg.JobGetIndexInfoReq()
            {
                vmClient = new CvEntitiesMsg.GenericEntity
                {
                    clientId = clientId
                },
                getBackupCopyInfo = true
            };
            var responseData = new CVJob().GetVSABackupCopyStatusHandler(getJobReq, this.LoggedInUserId, this.CurrentLocaleId);
            return Ok(responseData);
        }

        #endregion

        /// <summary>
        /// Returns VM status for one of three scopes: the pseudo-client inventory, a list of all
        /// VMs (or one VM by guid) with optional cache lookup, or the VMs of a pseudo client and
        /// subclient. Any exception is logged and rethrown as a HandlerException with status 500,
        /// and paths that set resp without returning early end at the final Ok.
        /// </summary>
        [HttpGet("VM")]
        public IActionResult GetPseudoClientVMInfo()
        {
            object resp = null;
            try
            {
                int pseudoClientId = 0;
                int instanceId = 0;
                Int64 fromTime = 0;
                Int64 toTime   = 0;
                bool includeAllEntities = false;
                string guid = string.Empty;
                bool includeDeleted = true;
                bool referCurrentState = false;
                AppMsg.VMStatusInfoResp vmStateInfoResp = null;
                string orderBy = string.Empty;
                AppMsg.ListPropertyLevels propertyLevel = AppMsg.ListPropertyLevels.allProperties;
                AppMsg.VmStatusEnum status = AppMsg.VmStatusEnum.statusOn;

                // Get request parameters
                pseudoClientId = GetConvertParameter<int>("pseudoClientId", 0);
                // The subclientId parameter is stored as instanceId, and that variable is then
                // passed as the subclient argument.
                instanceId = GetConvertParameter<int>("subclientId", 0);
                guid = GetConvertParameter<string>("guid", string.Empty);
                guid = System.Web.HttpUtility.UrlDecode(guid);
                // Because && binds tighter than ||, this is true when foruser is true or when none
                // of pseudoClientId, subclientId and guid were given. For example, a request with
                // no parameters at all lists all entities.
                includeAllEntities = GetConvertParameter<bool>("foruser", false) || pseudoClientId == 0 && instanceId == 0 && guid.Length == 0;
                includeDeleted = GetConvertParameter<bool>("includeDeleted", true);
                referCurrentState = GetConvertParameter<bool>("referCurrentState", false);

                // The inventory is returned only when propertyLevel was not sent, the request is
                // not for all entities and no guid was given. Setting resp here makes the resp ==
                // null block below skip, so the action ends at the final Ok(resp).
                if (string.IsNullOrEmpty(GetConvertParameter("propertyLevel", "")) && !includeAllEntities && guid.Length == 0)
                {
                    resp = new CVWebHandlerVMManagement().GetVSPseudoClientInventory(pseudoClientId, (uint)CurrentLocaleId);
                }

                // These values are read even when the inventory path was already taken; they are
                // only used by the later paths.
                propertyLevel = GetConvertParameter<AppMsg.ListPropertyLevels>("propertyLevel", AppMsg.ListPropertyLevels.allProperties);
                // The default status depends on scope: all-entity requests default to statusAny
                // and scoped requests to statusOn.
                status = GetConvertParameter<AppMsg.VmStatusEnum>("status", includeAllEntities ? AppMsg.VmStatusEnum.statusAny : AppMsg.VmStatusEnum.statusOn);
                // Missing times default to the Unix epoch, so fromTime and toTime are 0 after the
                // round trip through DateTime.
                fromTime = GetConvertParameter<DateTime>("fromTime", DateTimeExtensions.FromUnixTime(0)).ToUnixTime();
                toTime = GetConvertParameter<DateTime>("toTime", DateTimeExtensions.FromUnixTime(0)).ToUnixTime();

                string errorMessage = null;
                // Paging comes from the pagingInfo header; without one the result is page 0 with
                // size 100.
                Tuple<int, int> paging = GetConvertPagingInfo(ref errorMessage);

                if (errorMessage == null)
                {
                    // Sorting is only built when paging parsed without error; otherwise orderBy
                    // stays empty.
                    var sorting = this.GetConvertSortingInfo<AppMsg.VMInfoColumn>(ref errorMessage);
                    StringBuilder sb = new StringBuilder();
                    for (int index = 0; index < sorting.Item2.Count; index++)
                    {
                        // vmInfoColumnAny anywhere in the list discards every column built so far,
                        // so no ordering is sent.
                        if (sorting.Item2[index] == AppMsg.VMInfoColumn.vmInfoColumnAny)
                        {
                            sb.Clear();
                            break;
                        }
                        // Each column becomes its enum value plus 2 followed by a direction,
                        // joined by commas. For example, columns with values 1 and 4 sorted
                        // ascending give "3  ASC, 6  ASC", with two spaces because the direction
                        // text already starts with one.
                        sb.AppendFormat(sb.Length == 0 ? "{0} {1}" : ", {0} {1}", (int)sorting.Item2[index] + 2, (sorting.Item1 ? " ASC" : " DESC"));
                    }
                    orderBy = sb.ToString();
                }

                // A companyId header of -1 or no header means no company filter in the
                // all-entities query.
                int requestCompanyId = GetConvertHeaderValue<int>("companyId", -1);

                // systemId is the default for both vendor parameters. The filter is passed only to
                // the cache lookup, and the exclude value is read without being used further in
                // this action.
                CommonMsg.VSVendor vendorIdFilter = GetConvertParameter<CommonMsg.VSVendor>("filterVendorId", CommonMsg.VSVendor.systemId);

                CommonMsg.VSVendor vendorIdToExclude = GetConvertParameter<CommonMsg.VSVendor>("excludeVendorId", CommonMsg.VSVendor.systemId);

                // resp is still null here unless the inventory path ran above.
                if (resp == null)
                {
                    // Get DB service instance
                    ICVIDAEntityDbContext service = this.HttpContext.RequestServices.GetService<ICVIDAEntityDbContext>();

                    // Get all VMs
                    if (includeAllEntities || guid.Length > 0)
                    {
                        // Check if cache is enabled and request is for specific entities only

                        // Declare cachebased filters (Intentionally not removed the 'vendorIdFilter' from controller query to service)
                        Dictionary<string, object> filters = null;
                        // Get cache based filters from header. If returns TRUE => No filters present => No control needed
                        if (!this.GetEntityCacheFilterParams(ref filters))
                        {
                            // 'GetEntityCacheFilterParams' will return 'filters'
                            this.Logger.Write(Severity.Audit, string.Format("Found [{0}] cache based parametes in VM request. Rerouting to cache.", filters.Count));

                            (vmStateInfoResp, bool cacheSucceeded) = new CVWebHandlerVMManagement().GetVMStatusInfo(vendorIdFilter, filters);

                            // Found entity in cache => non-NULL AND status is OK
                            if (cacheSucceeded && vmStateInfoResp != null) { resp = vmStateInfoResp; return Ok(resp); }
                        }
                        // No result found => cache not enabled / no entity in cache / cache communication error => go to DB
                        bool succeeded;
                        (vmStateInfoResp, succeeded) = !includeAllEntities ? service.GetVMStatusInfo(guid, LoggedInUserId, CurrentLocaleId) :
                                                                             service.GetVMStatusInfo(fromTime, toTime, status, orderBy, paging, requestCompanyId, LoggedInUserId, CurrentLocaleId);
                        // The database result is returned with status 200 when the call reports
                        // success and with status 500 otherwise, carrying the same body in both
                        // cases.
                        resp = vmStateInfoResp;
                        if (succeeded == true)
                        {
                            return Ok(resp);
                        }
                        return StatusCode(500, resp);
                    }
                    else
                    {
                        // Scoped path for one pseudo client and subclient: the handler returns the
                        // response body and a success flag together.
                        this.Logger.Write(Severity.Trace, string.Format("Getting vm info for pseudo client [{0}], subclient [{1}], property level [{2}], status [{3}], time range [{4}]-[{5}]. Processing...",
                                                                        pseudoClientId, instanceId, propertyLevel, status, fromTime, toTime));
                        (resp, bool succeeded) = new CVWebHandlerVMManagement().GetVMStatusInfo(pseudoClientId, instanceId, propertyLevel, status, fromTime, toTime, includeDeleted, referCurrentState);
                        // A failed scoped lookup returns status 500 with the handler's body; a
                        // successful one falls through to the final Ok.
                        if(succeeded == false)
                        {
                            return StatusCode(500, resp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is logged first, then its message and the exception
                // itself go into the HandlerException.
                this.Logger.Write(Severity.Error, ex);
                throw new HandlerException(500, ex.Message, ex);
            }
            return Ok(resp);
        }

        /// <summary>
        /// Lists virtual server agent clients for a vendor and platform, optionally narrowed to
        /// clients that have certain packages installed. Only Unknown, Windows and Unix are
        /// accepted as platforms; any other value is rejected with ParameterException.
        /// </summary>
        [HttpGet("VSAClientList")]
        public IActionResult GetVirtualServerAgentClientsList()
        {
            CommonMsg.VSVendor filter = GetConvertParameter<CommonMsg.VSVendor>("filter", CommonMsg.VSVendor.systemId);
            TMMsgMsg.InstallOSType platform = GetConvertParameter<TMMsgMsg.InstallOSType>("platform", TMMsgMsg.InstallOSType.ostype_Unknown);
            string packages = GetConvertParameter<string>("packages", string.Empty);
            if (platform != TMMsgMsg.InstallOSType.ostype_Unknown && platform != TMMsgMsg.InstallOSType.ostype_Windows && (platform != TMMsgMsg.InstallOSType.ostype_Unix))
            {
                throw new ParameterException("Invalid Platform");
            }
            // Get DB service instance
            ICVIDAEntityDbContext service = provider.GetService<ICVIDAEntityDbContext>();
            TMMsgMsg.GetClientsForPackage response = service.GetVSAClientsList(filter, platform, this.LoggedInUserId, this.CurrentLocaleId);
            // apply filters
            if (!string.IsNullOrWhiteSpace(packages))
            {
                // packages installed are grouped in following manner
                //2804,2803|2806,2807|
                IList<ICollection<int>> packageGroups = new List<ICollection<int>>();
                // Groups are separated by '|' and ids within a group by ','. Empty entries are
                // dropped, so a trailing '|' adds nothing. "2804,2803|2806,2807|" gives the groups
                // [2804,2803] and [2806,2807].
                foreach (string packageGroupString in packages.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(packageGroupString))
                    {
                        List<int> packageGroup = new List<int>();
                        // The whole request fails on the first id that is not an integer; ids
                        // parsed earlier are not kept.
                        foreach (string packageIDString in packageGroupString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int packageId;
                            if (int.TryParse(packageIDString, out packageId))
                            {
                                packageGroup.Add(packageId);
                            }
                            else
                            {
                                // The message quotes both the full packages value and the token
                                // that failed to parse.
                                throw new ParameterException("Bad package id definition in " + packages + ". Unable to parse " + packageIDString + ".");
                            }
                        }
                        if (packageGroup.Count > 0)
                        {
                            packageGroups.Add(packageGroup);
                        }
                    }
                }
                // The service returns the ids of clients that match the package groups; the
                // response is then narrowed to clients whose clientId appears among them.
                var clientsWithPackages = service.ClientsWithInstalledPackages(packageGroups);
                // When every group was empty, for example packages set to "| |", no filtering is
                // applied and the full list is returned.
                if (packageGroups.Count != 0)
                    response.clients = response.clients.FindAll(client => clientsWithPackages.Any(id => id == client.clientId));
            }
            return Ok(response);
        }

        [HttpGet("VSATenantClientList/{instanceId}")]
        public IActionResult GetTenantClientsForAdminAccount(int instanceId)
        {
            // Get DB service instance
            ICVIDAEntityDbContext service = provider.GetService<ICVIDAEntityDbContext>();
            TMMsgMsg.GetClientsForPackage response = service.GetTenantClientsForAdminAccount(instanceId);
            return Ok(response);
        }

        /// <summary>
        /// Builds one client list per requested vendor and returns them together in an
        /// AccessNodeList. Platform validation is the same as in the client-list action.
        /// </summary>
        [HttpGet("AccessNodes")]
        public IActionResult GetVirtualServerAgentClientsListForSelectVendors()
        {
            string vendors = GetConvertParameter<string>("vendors", string.Empty);
            TMMsgMsg.InstallOSType platform = GetConvertParameter<TMMsgMsg.InstallOSType>("platform", TMMsgMsg.InstallOSType.ostype_Unknown);
            TMMsgMsg.AccessNodeList vsaClientList = new TMMsgMsg.AccessNodeList();
            vsaClientList.vsaClientList = new List<TMMsgMsg.GetClientsForPackage>();
            if (platform != TMMsgMsg.InstallOSType.ostype_Unknown && platform != TMMsgMsg.InstallOSType.ostype_Windows && (platform != TMMsgMsg.InstallOSType.ostype_Unix))
            {
                throw new ParameterException("Invalid Platform");
            }
            // Get DB service instance
            ICVIDAEntityDbContext service = provider.GetService<ICVIDAEntityDbContext>();
            // apply filters
            if (!string.IsNullOrWhiteSpace(vendors))
            {
                // vendors is a comma-separated list of numeric vendor ids, such as "1,7", and each
                // id leads to one database query.
                foreach (string vendor in vendors.Split(new char[] { ',' }))
                {
                    // Int32.Parse throws a FormatException on a non-numeric entry, which ends the
                    // request. An empty entry, such as from a trailing comma, fails the same way.
                    int vendorId = Int32.Parse(vendor);
                    TMMsgMsg.GetClientsForPackage vsaClientsList = service.GetVSAClientsList((CommonMsg.VSVendor)vendorId, platform, this.LoggedInUserId, this.CurrentLocaleId);
                    // A vendor list is added only when its clients field was set, so vendors with
                    // no result leave no empty entry.
                    if (vsaClientsList.isclientsSet)
                    {
                        vsaClientList.vsaClientList.Add(vsaClientsList);
                    }
                }
            }
            else
            {
                // With no vendors parameter, a single query with the systemId vendor is made
                // instead.
                TMMsgMsg.GetClientsForPackage vsaClientsList = service.GetVSAClientsList(CommonMsg.VSVendor.systemId, platform, this.LoggedInUserId, this.CurrentLocaleId);
                if (vsaClientsList.isclientsSet)
                {
                    vsaClientList.vsaClientList.Add(vsaClientsList);
                }
            }
            return Ok(vsaClientList);
        }

        /// <summary>
        /// Same as the client-list action, including platform validation and package-group
        /// filtering, but the service call also returns client groups. The package filter narrows
        /// only response.clients.
        /// </summary>
        [HttpGet("VSAClientAndClientGroupList")]
        public IActionResult GetVSAClientsAndClientGroups()
        {
            CommonMsg.VSVendor filter = GetConvertParameter<CommonMsg.VSVendor>("filter", CommonMsg.VSVendor.systemId);
            TMMsgMsg.InstallOSType platform = GetConvertParameter<TMMsgMsg.InstallOSType>("platform", TMMsgMsg.InstallOSType.ostype_Unknown);
            string packages = GetConvertParameter<string>("packages", string.Empty);
            if (platform != TMMsgMsg.InstallOSType.ostype_Unknown && platform != TMMsgMsg.InstallOSType.ostype_Windows && (platform != TMMsgMsg.InstallOSType.ostype_Unix))
            {
                throw new ParameterException("Invalid Platform");
            }
            // Get DB service instance
            ICVIDAEntityDbContext service = provider.GetService<ICVIDAEntityDbContext>();
            // The filter and platform are passed to the service before package filtering; package
            // filtering happens only in this controller.
            ApiMsg.GetVSAClientsAndClientGroups response = service.GetVSAClientsAndClientGroups(filter, platform, this.LoggedInUserId, this.CurrentLocaleId);
            // apply filters
            if (!string.IsNullOrWhiteSpace(packages))
            {
                // packages installed are grouped in following manner
                //2804,2803|2806,2807|
                IList<ICollection<int>> packageGroups = new List<ICollection<int>>();
                foreach (string packageGroupString in packages.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(packageGroupString))
                    {
                        List<int> packageGroup = new List<int>();
                        foreach (string packageIDString in packageGroupString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int packageId;
                            if (int.TryParse(packageIDString, out packageId))
                            {
                                packageGroup.Add(packageId);
                            }
                            else
                            {
                                throw new ParameterException("Bad package id definition in " + packages + ". Unable to parse " + packageIDString + ".");
                            }
                        }
                        if (packageGroup.Count > 0)
                        {
                            packageGroups.Add(packageGroup);
                        }
                    }
                }
                // Filtering uses the same rules as the client-list action: ids of clients with the
                // packages installed, and no filtering when no group survived parsing.
                var clientsWithPackages = service.ClientsWithInstalledPackages(packageGroups);
                if (packageGroups.Count != 0)
                    response.clients = response.clients.FindAll(client => clientsWithPackages.Any(id => id == client.clientId));
            }
            return Ok(response);
        }

        /// <summary>
        /// Creates a hypervisor client from a flat request. The action maps the request onto a
        /// CreatePseudoClientRequest of client type virtualServer, with member servers and
        /// vendor-specific connection details, then submits it through CVClient.
        /// </summary>
        [HttpPost("v2/vsa/hypervisors")]
        public IActionResult CreateVsaClient([FromBody] ApiMsg.CreateVsaClientReq createVsaClientReq)
        {

            // All of client name, vendor, hostname, username and password must be non-empty, and
            // at least one client or client group must be listed.
            if (createVsaClientReq.password == null || string.IsNullOrEmpty(createVsaClientReq.clientName) || string.IsNullOrEmpty(createVsaClientReq.vendor) || string.IsNullOrEmpty(createVsaClientReq.hostname) || string.IsNullOrEmpty(createVsaClientReq.username)
                || string.IsNullOrEmpty(createVsaClientReq.password.ToString()) || (createVsaClientReq.clients.Count == 0 && createVsaClientReq.clientGroups.Count == 0))
            {
                throw new ParameterException("Required inputs are missing in the request body");
            }

            Logger.Write(Severity.Trace, "Submitting Request to create VSA client");

            AppMsg.CreatePseudoClientRequest createClientRequest = new AppMsg.CreatePseudoClientRequest();
            createClientRequest.entity = new CvEntitiesMsg.GenericEntity();
            createClientRequest.clientInfo = new AppMsg.PseudoClientsInfo();

            createClientRequest.entity.clientName = createVsaClientReq.clientName;
            createClientRequest.clientInfo.clientType = AppMsg.ClientType.virtualServer;
            createClientRequest.clientInfo.virtualServerClientProperties = new AppMsg.VirtualServerPseudoClientProperties();
            createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo = new AppMsg.VirtualServerInstance();
            createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.associatedClients = new AppMsg.MemberServers();
            createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.associatedClients.memberServers = new List<AppMsg.MemberServer>();
            // Each client name becomes a member server entity of type client.
            foreach (string client in createVsaClientReq.clients)
            {
                var memberServer = new AppMsg.MemberServer();
                memberServer.client = new CvEntitiesMsg.GenericEntity();
                memberServer.client._type_ = CvEntitiesMsg.EntityType.client;
                memberServer.client.clientName = client;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.associatedClients.memberServers.Add(memberServer);
            }
            // Each client group name is added to the same memberServers list, with type
            // clientGroup and the name set in clientGroupName.
            foreach (string clientGroup in createVsaClientReq.clientGroups)
            {
                var memberServer = new AppMsg.MemberServer();
                memberServer.client = new CvEntitiesMsg.GenericEntity();
                memberServer.client._type_ = CvEntitiesMsg.EntityType.clientGroup;
                memberServer.client.clientGroupName = clientGroup;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.associatedClients.memberServers.Add(memberServer);
            }
            // The vendor is compared in lower case, so "VMware" and "VMWARE" both match. The
            // hostname becomes the vCenter host name and the credentials go into virtualCenter.
            if (createVsaClientReq.vendor.ToLower() == "vmware")
            {
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vsInstanceType = CommonMsg.VSVendor.vmWare;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vmwareVendor = new AppMsg.VMWareVendor();
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vmwareVendor.virtualCenter = new CommonMsg.UserPassword();
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vmwareVendor.vcenterHostName = createVsaClientReq.hostname;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vmwareVendor.virtualCenter.userName = createVsaClientReq.username;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vmwareVendor.virtualCenter.password = createVsaClientReq.password;
            }
            else if (createVsaClientReq.vendor.ToLower() == "hyperv")
            {
                // For Hyper-V, the hostname is stored as the server name and the credentials go
                // into hyperV.credentials.
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vsInstanceType = CommonMsg.VSVendor.hyperV;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.hyperV = new AppMsg.HyperV();
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.hyperV.credentials = new CommonMsg.UserPassword();
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.hyperV.serverName = createVsaClientReq.hostname;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.hyperV.credentials.userName = createVsaClientReq.username;
                createClientRequest.clientInfo.virtualServerClientProperties.virtualServerInstanceInfo.hyperV.credentials.password = createVsaClientReq.password;
            }
            else
            {
                // Any vendor text other than the two accepted values is rejected before the
                // request is built any further.
                throw new ParameterException("VMWare / HyperV are the only vendors supported right now");
            }
            return Ok(new CVClient().CreateClient(createClientRequest));
        }

        /// <summary>
        /// Deletes a hypervisor client identified by id or name from the query string; forceDelete
        /// is passed through to the delete call.
        /// </summary>
        [HttpDelete("v2/vsa/hypervisors")]
        public IActionResult DeleteHypervisor([FromQuery][CVEntity(CvEntitiesMsg.EntityType.client)] int clientId = 0, [FromQuery][CVEntity(CvEntitiesMsg.EntityType.client)] string clientName = "", [FromQuery]bool forceDelete = false)
        {
            // At least one of id or name is required. When both are given, both are passed on to
            // the association lookup.
            if (clientId == 0 && string.IsNullOrEmpty(clientName))
            {
                throw new ParameterException("Client Name / ID not provided in query params");
            }
            // Get Client info
            AppMsg.Associations association = new CVWebHandlerVMManagement().GetClientAssociation(clientId, clientName);
            
            // Get instance info
            Logger.Write(Severity.Audit, "Getting Instance information");
            var instancesResponse = (AppMsg.GetInstancePropertiesResponse)new CVWebHandlerInstance().GetAllInstances(association, this.LoggedInUserId, this.CurrentLocaleId, 1);
            
            // The association is the one resolved from the id or name above, and forceDelete is
            // passed to DeleteClientEx unchanged.
            return Ok(new CVClient().DeleteClientEx(association, this.LoggedInUserId, this.CurrentLocaleId,forceDelete));
            
        }

        /// <summary>
        /// Returns the proxies of a hypervisor. The route value is read again through
        /// GetConvertParameter, so the id that is used is the one that helper returns for
        /// "hypervisorId".
        /// </summary>
        [HttpGet("v2/vsa/hypervisors/{hypervisorId}/proxies")]
        public IActionResult GetHypervisorProxies([CVEntity(CvEntitiesMsg.EntityType.client)] int hypervisorId)
        {
            hypervisorId = GetConvertParameter<int>("hypervisorId");
            return Ok(new CVWebHandlerVMManagement().GetHypervisorProxies(hypervisorId));
        }

        /// <summary>
        /// Returns one DR group. As with the proxies action, the id is read again through
        /// GetConvertParameter, and that value replaces the bound route value.
        /// </summary>
        [HttpGet("DRGroups/{drGroupId}")]
        public IActionResult GetDRGroupDetails(int drGroupId)
        {
            drGroupId = GetConvertParameter<int>("drGroupId");
            return Ok(new CVWebHandlerVMManagement().GetDRGroupDetails(drGroupId));
        }

        /// <summary>
        /// Lists DR groups. advanced defaults to false and operationType defaults to eb_None.
        /// </summary>
        [HttpGet("DRGroups")]
        public IActionResult GetDRGroups()
        {
            bool advanced = GetConvertParameter<bool>("advanced", false);
            IdaMsg.VAppOperation operationType = GetConvertParameter<IdaMsg.VAppOperation>("operationType", IdaMsg.VAppOperation.eb_None);
            return Ok(new CVWebHandlerVMManagement().GetDRGroups(advanced, operationType));
        }

        /// <summary>
        /// The client list is looked up by the source client together with a numeric entity type
        /// and entity id, all required query parameters.
        /// </summary>
        [HttpGet("DRGroups/ClientList")]
        public IActionResult GetDRGroupClientList()
        {
            int clientId = GetConvertParameter<int>("source");
            int entityType = GetConvertParameter<int>("entityType");
            int entityId = GetConvertParameter<int>("entityId");
            return Ok(new CVWebHandlerVMManagement().GetDRGroupClientList(clientId, entityType, entityId));    
        }

        /// <summary>
        /// jobId and drGroupId default to -1, while replicationId and clientId default to 0; the
        /// handler receives these exact values when a parameter is missing.
        /// </summary>
        [HttpGet("DRGroups/JobStats")]
        public IActionResult GetDRGroupJobStats()
        {
            int jobId = GetConvertParameter<int>("jobId", -1);
            int drGroupId = GetConvertParameter<int>("drGroupId", -1);
            int replicationId = GetConvertParameter<int>("replicationId", default(int));
            int clientId = GetConvertParameter<int>("clientId", default(int));
            return Ok(new CVWebHandlerVMManagement().GetDRGroupJobStats(jobId, drGroupId, replicationId, clientId));
        }

        /// <summary>
        /// Creates a DR group from the request body; the body is passed straight to the handler.
        /// </summary>
        [HttpPost("DRGroups")]
        public IActionResult CreateDRGroup([FromBody] ApiMsg.VirtualAppReq req)
        {
            return Ok(new CVWebHandlerVMManagement().CreateDRGroup(req));
        }

        /// <summary>
        /// The body carries the new settings and the group id is read through GetConvertParameter.
        /// </summary>
        [HttpPut("DRGroups/{drGroupId}")]
        public IActionResult UpdateDRGroup(int drGroupId, [FromBody] ApiMsg.VirtualAppReq req)
        {
            drGroupId = GetConvertParameter<int>("drGroupId");
            return Ok(new CVWebHandlerVMManagement().UpdateDRGroup(drGroupId,req));
        }

        /// <summary>
        /// Deletes a DR group; this action, unlike create and update, also passes user and locale.
        /// </summary>
        [HttpDelete("DRGroups/{drGroupId}")]
        public IActionResult DeleteDRGroup(int drGroupId)
        {
            drGroupId = GetConvertParameter<int>("drGroupId");
            return Ok(new CVWebHandlerVMManagement().DeleteDRGroup(drGroupId, this.LoggedInUserId, this.CurrentLocaleId));
        }

        /// <summary>
        /// Runs an auto-failover operation described entirely by the request body.
        /// </summary>
        [HttpPost("/DRGroups/AutoFailover")]
        public IActionResult PerformAutoFailover([FromBody] ApiMsg.AutoFailoverOpReq req)
        {
            return Ok(new CVWebHandlerVMManagement().PerformAutoFailover(req));
        }

        /// <summary>
        /// Browses a pseudo client's inventory tree. When a server is named, login and password
        /// come from headers and the password is encrypted with encryptStrong before being passed
        /// on. The sort order is reduced to a single number.
        /// </summary>
        [HttpGet("VMBrowse")]
        public IActionResult BrowseVSPseudoClientInventory()
        {
            object response;
            try
            {
                int pseudoClientId = GetConvertParameter<int>("pseudoClientId");
                string inventoryPath = System.Web.HttpUtility.UrlDecode(GetConvertParameter<string>("inventoryPath", string.Empty));
                string server = GetConvertParameter<string>("server", string.Empty);
                string vmDelimiter = GetConvertHeaderValue<string>("Delimiter1", string.Empty);
                string vmdkDelimiter = GetConvertHeaderValue<string>("Delimiter2", string.Empty);
                string login = string.Empty;
                string encrytedPassword = string.Empty;

                // Without a server, login and password stay empty and the handler receives empty
                // strings.
                if (!string.IsNullOrEmpty(server))
                {
                    login = GetConvertHeaderValue<string>("login");
                    string passwordPlainText = GetConvertHeaderValue<string>("password");
                    //convert to ecrypt64
                    var encoder = new AppMgrCppSharp.CVPasswordCppSharp();
                    // The encrypted form is written into encrytedPassword through the ref
                    // argument; the plain text is not passed to the handler.
                    encoder.encryptStrong(passwordPlainText, ref encrytedPassword);
                }

                // Sort columns are parsed as SortColumn through the throwing overload, so a bad
                // sortingInfo header ends the request with ParameterException.
                Tuple<bool, List<SortColumn>> sort = GetConvertSortingInfo<SortColumn>();
                // 0 means no sort columns were given, 1 means ascending and -1 means descending.
                // For example, "desc:Name" gives -1 and an absent header gives 0.
                int sortColumnAndDirection = ((sort.Item2.Count == 0) ? 0 : (sort.Item1 ? 1 : -1)); 

                response = new CVWebHandlerVMManagement().BrowseVSPseudoClientInventory(pseudoClientId, server, login, encrytedPassword, inventoryPath, vmDelimiter, vmdkDelimiter, sortColumnAndDirection, this.LoggedInUserId, this.CurrentLocaleId);
            }
            catch (HandlerException)
            {
                // HandlerException is rethrown as-is so that its status and message reach the
                // caller unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions become a system error. The message includes the exception text
                // and a stack trace with newlines turned into spaces, cut down to its first 13
                // characters.
                throw new HandlerException(HandlerError.System, -1, string.Format("Unexpected error : {0} at {1}", ex.Message, ex.StackTrace.Replace('\n', ' ').Remove(13)));
            }
            return Ok(response);
        }

        /// <summary>
        /// Browses entities such as hosts or datastores on a hypervisor to find VM destinations.
        /// The entity name comes from entityNameParam when present, otherwise from entityName with
        /// the route segment as fallback, and it is URL-decoded in both cases.
        /// </summary>
        [HttpGet("VSBrowse/{pseudoClientId:int}/{sEntityName}")]
        public IActionResult BrowseVSEntities(int pseudoClientId, string sEntityName,
            [FromQuery]string server = "", 
            [FromQuery]string filter = "", 
            [FromQuery]string browseHost = "")
        {
            object response = null;
            try
            {
                // entityNameParam lets a name that cannot travel in the route be sent as a query
                // parameter instead; if it is present, it wins.
                string sEntityNameParam = GetConvertParameter<string>("entityNameParam", string.Empty);
                if (string.IsNullOrEmpty(sEntityNameParam))
                {
                    sEntityName = System.Web.HttpUtility.UrlDecode(this.GetConvertParameter<string>("entityName", sEntityName));
                }
                else
                {
                    sEntityName = System.Web.HttpUtility.UrlDecode(sEntityNameParam);
                }
                
                EVGuiMsg.VMBrowseReqType requestType = GetConvertParameter<EVGuiMsg.VMBrowseReqType>("requestType", EVGuiMsg.VMBrowseReqType.browseTreeDefaultReq);
                int proxyId = GetConvertParameter<int>("proxyId", 0);
                CommonMsg.VSVendor vendor = GetConvertParameter<CommonMsg.VSVendor>("vendor", CommonMsg.VSVendor.systemId);
                bool includeVms = GetConvertParameter<bool>("includeVMs", false);

                Tuple<string, string, string> credentials = null;
                // Browsing a named server needs an explicit vendor and credentials. The password
                // from GetConvertCredentials is encrypted, and the third credential item is
                // carried over unchanged.
                if (!string.IsNullOrEmpty(server))
                {
                    // The systemId default means the caller did not send a vendor.
                    if (vendor == CommonMsg.VSVendor.systemId)
                    {
                        throw new ParameterException("Vender is not specified");
                    }
                    var cred = this.GetConvertCredentials(CVControllerBase.CredentialsExpectedTokens.UsernameAndPassword);
                    string encrytedPassword = string.Empty;
                    var encoder = new AppMgrCppSharp.CVPasswordCppSharp(false);
                    encoder.encryptStrong(cred.Item2, ref encrytedPassword);
                    credentials = new Tuple<string, string, string>(cred.Item1, encrytedPassword, cred.Item3);
                }

                // Browse Nutanix vms by projectId.
                if (vendor == CommonMsg.VSVendor.sysNutanix)
                {
                    // For Nutanix, the projectId parameter is prefixed to the entity name with a
                    // fixed separator, but only for browseByUViewName and browseHost requests.
                    if (requestType == EVGuiMsg.VMBrowseReqType.browseByUViewName || requestType == EVGuiMsg.VMBrowseReqType.browseHost)
                    {
                        sEntityName = this.GetConvertParameter<string>("projectId", string.Empty) + "\u0012\u0012" + sEntityName;
                    }
                }
                
                // proxyId defaults to 0, and includeVMs, filter and browseHost are passed through
                // as received.
                response = new CVWebHandlerVMManagement().GetVMDestinations(pseudoClientId, requestType, sEntityName, browseHost, server, vendor, credentials, includeVms, filter, this.LoggedInUserId, this.CurrentLocaleId, proxyId);
                // When the handler returns a GenericResp instead of destination data, the action
                // treats it as an error: it logs the error message and returns status 404 with
                // that body.
                CVGuiMsg.GenericResp genericResp = response as CVGuiMsg.GenericResp;
                if (genericResp != null)
                {
                    this.Logger.Write(Severity.Error, "Error in GetVMDestinations: [" + genericResp.errorMessage + "]");
                    return StatusCode(404, response);
                }
            }
            catch (Exception ex)
            {
                // Every exception raised in the try block, including the vendor check above,
                // leaves as a HandlerException with status 500 and the text "Service error".
                throw new HandlerException(HttpStatusCode.InternalServerError, "Service error", ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// Browses files inside a VM's guest operating system. Guest credentials and server
        /// credentials come from four separate headers, and each one defaults to an empty string.
        /// </summary>
        [HttpGet("/VM/{VMGUID}/browse")]
        public IActionResult browseVMGuestContent(string vmGuid)
        {
            string login = this.GetConvertHeaderValue("login", string.Empty, "CVWebSvc::browseVMGuestContent");
            string password = this.GetConvertHeaderValue("password", string.Empty, "CVWebSvc::browseVMGuestContent");
            string srv_login = this.GetConvertHeaderValue("srv_login", string.Empty, "CVWebSvc::browseVMGuestContent");
            string srv_password = this.GetConvertHeaderValue("srv_password", string.Empty, "CVWebSvc::browseVMGuestContent");
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            int pseudoClientId = this.GetConvertParameter<int>("pseudoClientId");
            bool foldersOnly = this.GetConvertParameter<bool>("foldersOnly", false);
            string server = this.GetConvertParameter<string>("server", "", "CVWebSvc::browseVMGuestContent");
            // The path defaults to a single backslash, the root, and is URL-decoded before use.
            string path = System.Web.HttpUtility.UrlDecode(this.GetConvertParameter<string>("path", @"\", "CVWebSvc::browseVMGuestContent"));

            var response = vMWebHandler.BrowseVMGuestContent(pseudoClientId, vmGuid, login, password, server, srv_login, srv_password, path, foldersOnly);

            return Ok(response);
        }

        /// <summary>
        /// Returns the supported vendors, with no parameters.
        /// </summary>
        [HttpGet("/Vendors")]
        public IActionResult GetVendors()
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.GetVendors());
        }

        /// <summary>
        /// Returns volumes; bound to POST but reads no body or parameters.
        /// </summary>
        [HttpPost("/Volumes")]
        public IActionResult GetVolumes()
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.GetVolumes());
        }

        /// <summary>
        /// Looks up the subclient id associated with a VM guid.
        /// </summary>
        [HttpGet("/VMSubclientId/{VMGUID}")]
        public IActionResult GetVMSubclientId(string vmGuid)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.GetVMSubclientId(vmGuid));
        }

        /// <summary>
        /// Returns details of one VM. Four boolean flags select whether snapshots, disks, networks
        /// and tools status are included, and all default to false.
        /// </summary>
        [HttpGet("/VMBrowse/{vmGuid}")]
        public IActionResult BrowseVMDetails(string vmGuid)
        {
            int pseudoClientId = this.GetConvertParameter<int>("pseudoClientId", 0);
            int instanceId = this.GetConvertParameter<int>("instanceId", 0);
            int proxyClientId = this.GetConvertParameter<int>("proxyClientId", 0);
            bool snapshots = this.GetConvertParameter<bool>("snapshots", false);
            bool disks = this.GetConvertParameter<bool>("disks", false);
            bool networks = this.GetConvertParameter<bool>("networks", false);
            bool toolsStatus = this.GetConvertParameter<bool>("toolsStatus", false);
            // At least one of pseudoClientId or instanceId must be non-zero, otherwise the request
            // ends with status 400.
            if (pseudoClientId == 0 && instanceId == 0)
            {
                throw new HandlerException(HttpStatusCode.BadRequest, "Either pseudo client id or Instance id must be provided");
            }
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.BrowseVMDetails(vmGuid, pseudoClientId, instanceId, proxyClientId, snapshots, disks, networks, toolsStatus));
        }

        /// <summary>
        /// Starts a backup of one VM, identified by its guid from the route.
        /// </summary>
        [HttpPost("/v2/vsa/vm/{vmGUID}/backup")]
        public IActionResult PerformVMBackup(string vmGuid)
        {
            // When backupLevel is not given, a full backup is requested.
            TMMsgMsg.BackupLevel backupLevel = GetConvertParameter<TMMsgMsg.BackupLevel>("backupLevel", TMMsgMsg.BackupLevel.fullBackup);
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();

            return Ok(vMWebHandler.PerformVMBackup(vmGuid, backupLevel));
        }

        /// <summary>
        /// Associates VMs with a plan using the request body as given.
        /// </summary>
        [HttpPut("VM/Plan")]
        public IActionResult AssociateVMToPlan([FromBody] AppMsg.AssociateVMToPlanRequest request)
        {
            return Ok(new CVClient().AssociateVMToPlan(request));
        }

        /// <summary>
        /// Lists VM groups for the client named in the required clientName parameter.
        /// </summary>
        [HttpGet("/v2/vsa/vmgroups")]
        public IActionResult GetAllVmGroups()
        {
            string clientName = GetConvertParameter<string>("clientName");
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            // Always false here, so the handler is asked for the group list without extra data.
            bool dataRequired = false;
            this.Logger.Write(Severity.Trace, "Getting all Vm Groups for client " + clientName);

            return Ok(vMWebHandler.GetAllVmGroups(clientName, dataRequired));
        }

        /// <summary>
        /// Returns one VM group by id.
        /// </summary>
        [HttpGet("/v2/vsa/vmgroups/{vmGroupId}")]
        public IActionResult GetVmGroupDetails(int vmGroupId)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.GetVmGroupDetails(vmGroupId));
        }

        /// <summary>
        /// Deletes one VM group by id.
        /// </summary>
        [HttpDelete("/v2/vsa/vmgroups/{vmGroupId}")]
        public IActionResult DeleteVmGroup(int vmGroupId)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.DeleteVmGroup(vmGroupId));
        }

        /// <summary>
        /// Updates one VM group with the values in the request body.
        /// </summary>
        [HttpPut("/v2/vsa/vmgroups/{vmGroupId}")]
        public IActionResult UpdateVmGroup(int vmGroupId, [FromBody]ApiMsg.VMGroupReq request)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.UpdateVmGroup(vmGroupId, request));
        }

        /// <summary>
        /// Lists hypervisors. A request object is built only when it is needed: one with the
        /// logged-in user when no userId parameter is given, and a provider filter when a companyId
        /// header is present. Otherwise null is passed to the handler.
        /// </summary>
        [HttpGet("/v2/vsa/hypervisors")]
        public IActionResult getVMPseudoClientListV2()
        {
            // Declaration
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            // Parameter
            int requestCompanyId = this.GetConvertHeaderValue<int>("companyId", -1);
            // A non-zero userId parameter leaves the request without a user entity; the id itself
            // is not copied into the request.
            int userId = GetConvertParameter<int>("userId", 0);
            AppMsg.VSPseudoClientsRequest vsPseudoClientsReq = null;
            // Request Instantiation
            if (userId == 0)
            {
                // Falls back to the session user so that the listing is scoped to the caller.
                Logger.Write(Severity.Error, "Empty Request Object Passed. Default user id to header's value.");
                vsPseudoClientsReq = new AppMsg.VSPseudoClientsRequest();
                vsPseudoClientsReq.user = new CvEntitiesMsg.UserEntity();
                vsPseudoClientsReq.user.userId = this.LoggedInUserId;
            }
            // The company filter is added to the request built above, or to a new one when a
            // userId parameter was given.
            if (requestCompanyId != -1)
            {
                if (vsPseudoClientsReq == null)
                {
                    vsPseudoClientsReq = new AppMsg.VSPseudoClientsRequest();
                }
                vsPseudoClientsReq.provider = new CvEntitiesMsg.ProviderEntity();
                vsPseudoClientsReq.provider.providerId = requestCompanyId;
            }
            // Request Response
            return Ok(vMWebHandler.GetVMPseudoClientListV2(vsPseudoClientsReq, requestCompanyId));
        }

        /// <summary>
        /// Returns the VM information of one hypervisor by host id.
        /// </summary>
        [HttpGet("/v2/vsa/hypervisors/{hostid}")]
        public IActionResult getPseudoClientVMInfoV2(int hostId)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.GetPseudoClientVMInfoV2(hostId));
        }

        /// <summary>
        /// Refreshes destination information for a hypervisor. The entity name, request type and
        /// vendor come from query parameters, and credentials come from headers only when a proxy
        /// guid is given. Any exception becomes a HandlerException with status 500.
        /// </summary>
        [HttpGet("/v2/vsa/hypervisors/{hostid}/refresh")]
        public IActionResult getVMDestinationInfoV2(int hostId)
        {
            try
            {
                CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
                // Get parameters
                string proxyGuid = GetConvertParameter<string>("proxyGuid", string.Empty);
                string login = string.Empty;
                string encrytedPassword = string.Empty;
                Tuple<string, string, string> credentials = null;
                string browseHost = string.Empty;
                // With entityNameParam present, the name is read from it again with proxyGuid as
                // fallback; otherwise entityName is used with a fixed placeholder default. Both
                // are URL-decoded.
                string sEntityNameParam = GetConvertParameter<string>("entityNameParam", string.Empty);
                string sEntityName = string.Empty;

                if (string.IsNullOrEmpty(sEntityNameParam))
                {
                    sEntityName = System.Web.HttpUtility.UrlDecode(this.GetConvertParameter<string>("entityName", "dummy"));
                }
                else
                {
                    sEntityName = System.Web.HttpUtility.UrlDecode(this.GetConvertParameter<string>("entityNameParam", proxyGuid));
                }

                // The default request type here is browseTreeExtendedReq, unlike the default used
                // by BrowseVSEntities.
                EVGuiMsg.VMBrowseReqType requestType = GetConvertParameter<EVGuiMsg.VMBrowseReqType>("requestType", EVGuiMsg.VMBrowseReqType.browseTreeExtendedReq);
                CommonMsg.VSVendor vendor = GetConvertParameter<CommonMsg.VSVendor>("vendor", CommonMsg.VSVendor.systemId);
                bool includeVms = GetConvertParameter<bool>("includeVMs", false);

                // Supplying a proxy guid requires an explicit vendor plus login and password
                // headers, and the password is encrypted with encryptStrong.
                if (!string.IsNullOrEmpty(proxyGuid))
                {
                    if (vendor == CommonMsg.VSVendor.systemId)
                    {
                        throw new ParameterException("Vender is not specified");
                    }
                    login = this.GetConvertHeaderValue<string>("login");
                    string passwordPlainText = this.GetConvertHeaderValue<string>("password");
                    //convert to ecrypt64
                    var encoder = new AppMgrCppSharp.CVPasswordCppSharp(false);
                    encoder.encryptStrong(passwordPlainText, ref encrytedPassword);
                    // The third credential item is left empty; browseHost is also always empty and
                    // the filter is always an empty string.
                    credentials = new Tuple<string, string, string>(login, encrytedPassword, string.Empty);
                }
                
                // Handle request
                return Ok(vMWebHandler.GetVMDestinationInfoV2(hostId, requestType, sEntityName, browseHost, proxyGuid, vendor, credentials, includeVms, filter: string.Empty));
            }
            catch (Exception ex)
            {
                // ParameterException from the vendor check is wrapped here as well, so it surfaces
                // with status 500.
                throw new HandlerException(HttpStatusCode.InternalServerError, "Service error", ex);
            }
            
        }

        /// <summary>
        /// Lists the VMs backed up by a job. Browse options come from an optional body on a GET
        /// route and may be null.
        /// </summary>
        [HttpGet("/v2/vsa/vm/{jobid}/browse")]
        public IActionResult GetVMsforJob(int jobId, [FromBody][AllowNull] TMMsgMsg.MediaBrowseOption mediaBrowseOption = null)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            return Ok(vMWebHandler.GetVMsforJob(jobId, mediaBrowseOption));
        }

        /// <summary>
        /// Lists jobs for a VM. The named filters are bound by name, and the full query collection
        /// is passed as well so the handler can read any other parameters.
        /// </summary>
        [HttpGet("v2/vsa/vm/{vmGuid}/jobs")]
        public IActionResult GetVMJobs(string vmGuid, string completedJobLookupTime = "", string jobTypeList = "", string statusList = "", string showAgedJobs = "", string backupLevel = "")
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            NameValueCollection queryParams = this.GetQueryParameters();
            return Ok(vMWebHandler.GetVMJobs(vmGuid, completedJobLookupTime, jobTypeList, statusList, showAgedJobs, backupLevel, queryParams));
        }

        /// <summary>
        /// Lists a VM's network interfaces, passing all query parameters through.
        /// </summary>
        [HttpGet("/v2/vsa/vm/{vmGuid}/nics")]
        public IActionResult GetVMNicsList(string vmGuid)
        {
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            NameValueCollection queryParams = this.GetQueryParameters();
            return Ok(vMWebHandler.GetVMNicsList(vmGuid, queryParams));
        }

        /// <summary>
        /// Full-VM restore or recover. An absent body or an absent inPlaceRestore means in-place,
        /// and a body created here records that choice so the handler always receives a request
        /// object.
        /// </summary>
        [HttpPost("v2/vsa/vm/{vmGUID}/restore")]
        [HttpPost("v2/vsa/vm/{vmGUID}/recover")]
        public IActionResult PerformFullVMRestore(string vmGuid, [FromBody][AllowNull] ApiMsg.VMRestoreReq vMRestoreReq = null)
        {
            object resp;
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            
            bool inPlaceRestore = true;
            if(vMRestoreReq != null)
            {
                // A null inPlaceRestore counts as true, so only an explicit false selects
                // out-of-place.
                inPlaceRestore = vMRestoreReq.inPlaceRestore ?? true;
            }
            else
            {
                // Replaces a missing body so that the in-place handler is never given null.
                vMRestoreReq = new ApiMsg.VMRestoreReq();
                vMRestoreReq.inPlaceRestore = inPlaceRestore;
            }
           
            if (inPlaceRestore)
            {
                Logger.Write(Severity.Trace, "Submitting Inplace Restore");
                resp = vMWebHandler.PerformFullVMRestoreInplace(vMRestoreReq, vmGuid);
            }
            else
            {
                Logger.Write(Severity.Trace, "Submitting outPlace Restore");
                // The out-of-place path starts from the caller's query parameters and adds
                // vsDiskBrowse before forwarding them.
                NameValueCollection queryParams = this.GetQueryParameters();
                queryParams.Add("vsDiskBrowse", "true"); // V2 take requestor as "VMBrowse" always.
                resp = vMWebHandler.PerformFullVMRestoreOutplace(vMRestoreReq, queryParams, vmGuid);
            }

            return Ok(resp);
        }

        /// <summary>
        /// File-level restore. The defaults differ from the full-VM action: with no body the
        /// restore is in-place and null is passed on, while a body whose inPlaceRestore is unset
        /// selects out-of-place.
        /// </summary>
        [HttpPost("v2/vsa/vm/{vmGuid}/recoverfile")]     
        public IActionResult PerformVMFileLevelRestore(string vmGuid, [FromBody][AllowNull] ApiMsg.VMRestoreReq vMRestoreReq = null)
        {
            object resp;
            CVWebHandlerVMManagement vMWebHandler = new CVWebHandlerVMManagement();
            bool inPlaceRestore = true;
            if (vMRestoreReq != null)
            {
                // A null inPlaceRestore counts as false here, the opposite of the full-VM restore
                // above.
                inPlaceRestore = vMRestoreReq.inPlaceRestore ?? false;
            }
            if (inPlaceRestore)
            {
                Logger.Write(Severity.Trace, "Submitting Inplace Restore");
                resp = vMWebHandler.PerformVMFileLevelRestoreInPlace(vMRestoreReq, vmGuid);
            }
            else
            {
                Logger.Write(Severity.Trace, "Submitting outPlace File level Restore");
                resp = vMWebHandler.PerformVMFileLevelRestoreOutPlace(vMRestoreReq, vmGuid); 
            }

            return Ok(resp);
        }

        /// <summary>
        /// Browses a virtual server. The vendor defaults to hyperV and the request type to
        /// browseTreeReq. Credentials are read through GetConvertCredentials and passed as three
        /// separate values.
        /// </summary>
        [HttpGet("VS/{pseudoClientId}/{server}")]
        public IActionResult BrowseVirtualServer(string pseudoClientId, string server)
        {
            // The server value is read through GetConvertParameter and replaces the bound route
            // value.
            server = GetConvertParameter<string>("server");
            EVGuiMsg.VMBrowseReqType requestType = GetConvertParameter<EVGuiMsg.VMBrowseReqType>("requestType", EVGuiMsg.VMBrowseReqType.browseTreeReq);
            CommonMsg.VSVendor vendor = GetConvertParameter<CommonMsg.VSVendor>("vsVendor", CommonMsg.VSVendor.hyperV);
            string hostName = GetConvertParameter<string>("hostName", string.Empty);
            var credentials = this.GetConvertCredentials(CVControllerBase.CredentialsExpectedTokens.UsernameAndPassword);

            // The pseudo client id stays a string here, and the final argument to the handler is
            // always false.
            return Ok(new CVWebHandlerVMManagement().GetVMDestinations2(pseudoClientId, requestType, server, vendor, credentials.Item1, credentials.Item2, credentials.Item3, hostName,false));
        }

        /// <summary>
        /// Returns a VM's disk configuration for the request in the body, scoped by user and
        /// locale.
        /// </summary>
        [HttpPost("GetVMDiskConfig")]
        public IActionResult GetVMDiskConfig([FromBody] IdaMsg.GetVMDiskConfigReq request)
        {
            return Ok(new CVWebHandlerVMManagement().GetVMDiskConfig(request, LoggedInUserId, this.CurrentLocaleId));
        }

        /// <summary>
        /// Returns VM information for the request in the body.
        /// </summary>
        [HttpPost("GetVMInfo")]
        public IActionResult GetVMInfo([FromBody] IdaMsg.GetVMInfoReq request)
        {
            return Ok(new CVWebHandlerVMManagement().GetVMInfo(request));
        }

        /// <summary>
        /// Get VS pseudo client Id related to a permission.
        /// </summary>
        /// <returns>Json object with pseudoClientIds.</returns>
        [HttpGet("VSPseudoClientsForPermission")]
        public IActionResult GetVSPseudoClientsForPermission()
        {
            // permissionId is required; vendor defaults to 0 and filterAdminClient to false.
            int permissionId = GetConvertParameter<int>("permissionId");
            int vendor = GetConvertParameter<int>("vendor", 0);
            bool filterAdminClient = GetConvertParameter<bool>("filterAdminClient", false);
            // The number is converted to the enum through its member name. A number with no named
            // member makes GetName return null and Parse throw, ending the request.
            var vsVendor = (CommonMsg.VSVendor)Enum.Parse(typeof(CommonMsg.VSVendor), Enum.GetName(typeof(CommonMsg.VSVendor), vendor));
            return Ok(new CVWebHandlerVMManagement().GetVSPseudoClientsForPermission(permissionId, vsVendor, filterAdminClient));
        }

        /// <summary>
        /// Extends live-browse recovery points as described in the body.
        /// </summary>
        [HttpPut("RecoveryPoint/Extend")]
        public IActionResult SetRecoveryPoint([FromBody] IdaMsg.SetLiveBrowseRecoveryPointsReq req)
        {
            return Ok(new CVWebHandlerVMManagement().SetRecoveryPoint(req));
        }

        /// <summary>
        /// Lists proxies for an entity given by numeric type and id. isClientGroup defaults to true
        /// and jobId to 0.
        /// </summary>
        [HttpGet("Proxies/{entityType}/{entityId}")]
        public IActionResult GetProxies(int entityType, int entityId)
        {
            int jobId = GetConvertParameter<int>("jobId", 0);
            bool isClientGroup = GetConvertParameter<bool>("isClientGroup", true);
            return Ok(new CVWebHandlerVMManagement().GetProxies((CvEntitiesMsg.EntityType)entityType, entityId, jobId, isClientGroup, this.LoggedInUserId, this.CurrentLocaleId));
        }

        /// <summary>
        /// Gathers the subclients of a vCloud hypervisor and passes their full properties to the
        /// handler. It lists the subclients first, possibly with cache filters, then fetches the
        /// properties of each subclient with its own call.
        /// </summary>
        [HttpGet("v2/vsa/vcd/client/{clientId}/content")]
        public IActionResult GetVCloudHypervisorContent(int clientId)
        {
            // Zero or negative ids are rejected before any lookup.
            if (clientId <= 0)
            {
                throw new ParameterException("clientId invalid.");
            }
            // The association is built from query parameters, not from the route clientId, which
            // is only used for the range check above.
            AppMsg.Associations association = GetConvertedAssociationByQueryParams(CvEntitiesMsg.EntityType.subclient);
            AppMsg.GetSubClientPropertiesRequest request = new AppMsg.GetSubClientPropertiesRequest();
            request.association = association;
            Dictionary<string, object> filters = null;
            // When filters are present they are only logged here; they are then passed along with
            // the subclient list request.
            if (!this.GetEntityCacheFilterParams(ref filters))
            {
                // 'GetEntityCacheFilterParams' will return 'filters'
                this.Logger.Write(Severity.Audit, string.Format("Found [{0}] cache based parametes in subclient request. Rerouting to cache.", filters.Count));
            }
            var response = new CVSubclient().GetAllSubclientsForClient(request, this.LoggedInUserId, this.CurrentLocaleId, filters);
            List<AppMsg.SubClientInfo> subclientProperties = response.subClientProperties;
            List<AppMsg.GetSubClientPropertiesResponse> subClientPropertiesResponse = new List<AppMsg.GetSubClientPropertiesResponse>();
            // One properties call is made per subclient, so the number of calls grows with the
            // subclient count. The order of the results follows the list order.
            foreach (AppMsg.SubClientInfo client in subclientProperties)
            {
                int id = client.subClientEntity.subclientId;
                AppMsg.Associations subclientAssociation = base.GetConvertedAssociation(CvEntitiesMsg.EntityType.subclient, id.ToString());
                AppMsg.GetSubClientPropertiesResponse getSubClientPropertiesResponse = new CVSubclient().GetSubclientProperties(subclientAssociation, LoggedInUserId, this.CurrentLocaleId);
                subClientPropertiesResponse.Add(getSubClientPropertiesResponse);
            }
            return Ok(new CVWebHandlerVMManagement().GetVCloudHypervisorContent(subClientPropertiesResponse));
        }

        /// <summary>
        /// Creates a VM group from the request; the second handler argument is always null.
        /// </summary>
        [HttpPost("/v2/vsa/vmgroups")]
        public IActionResult CreateVmGroup(ApiMsg.VMGroupReq request)
        {
            return Ok(new CVWebHandlerVMManagement().CreateVmGroup(request, null));
        }

        /// <summary>
        /// Updates given hypervisor configuration to the newly provided values.
        /// Only updates values that are provided by the caller,
        /// and leaves all other configuration as is.
        /// </summary>
        /// <param name="clientId">Client Id of hypervisor for which to update configuration.
        /// Can be specified via query string or json body.
        /// </param>
        /// <param name="clientName">Client Name of hypervisor for which to update configuration.
        /// Can be specified via query string or json body.
        /// </param>
        /// <param name="updateHypervisorReq">Provides new configuration to be set.
        /// Only values to update need be provided.
        /// </param>

        [HttpPut("v2/vsa/hypervisors")]
        public IActionResult UpdateHypervisorDetails([FromBody] ApiMsg.UpdateHyperVisorDetailsReq updateHypervisorReq, [FromQuery][CVEntity(CvEntitiesMsg.EntityType.client)] int clientId = 0, 
                                                 [FromQuery][CVEntity(CvEntitiesMsg.EntityType.client)] string clientName = "")
        {
            return Ok(new CVWebHandlerVMManagement().UpdateHypervisorDetails(clientId, clientName, updateHypervisorReq));
        }

        #region Hedvig
        /// <summary>
        /// The Hedvig datastore actions forward the VMProvisioningOption body to the matching
        /// create, delete or edit handler method.
        /// </summary>
        [HttpPost("HedvigDatastore")]
        public IActionResult CreateHedvigDatastore([FromBody]TMMsgMsg.VMProvisioningOption request)
        {
            return Ok(new CVWebHandlerVMManagement().CreateHedvigDatastore(request));
        }

        [HttpDelete("HedvigDatastore")]
        public IActionResult DeleteHedvigDatastore([FromBody]TMMsgMsg.VMProvisioningOption request)
        {
            return Ok(new CVWebHandlerVMManagement().DeleteHedvigDatastore(request));
        }

        [HttpPut("HedvigDatastore")]
        public IActionResult EditHedvigDatastore([FromBody]TMMsgMsg.VMProvisioningOption request)
        {
            return Ok(new CVWebHandlerVMManagement().EditHedvigDatastore(request));
        }

        /// <summary>
        /// Lists Hedvig datastores. PropertyLevel, clientId and distributeStorageId default to 0,
        /// and VMHost defaults to empty.
        /// </summary>
        [HttpGet("HedVigDatastore")]
        public IActionResult GetHedVigDatastores()
        {
            int PropertyLevel = this.GetConvertParameter<int>("PropertyLevel", 0);
            int clientId = this.GetConvertParameter<int>("clientId", 0);
            string VMHost = this.GetConvertParameter<string>("VMHost", string.Empty);
            int distributeStorageId = this.GetConvertParameter<int>("distributeStorageId", 0);
            return Ok(new CVWebHandlerVMManagement().GetHedvigDatastores(PropertyLevel, clientId, VMHost, distributeStorageId));
        }
        #endregion

        #region Request header helpers
        /// <summary>
        /// Reads the paging header as "pageNo" or "pageNo,pageSize". It returns defaults for any
        /// part that is missing, and on a parse error it reports through errorMessage instead of
        /// throwing. For example, "2,50" gives (2, 50), "3" gives (3, 100) and "1,2,3" gives (0,
        /// 100) with an error message.
        /// </summary>
        private Tuple<int, int> GetConvertPagingInfo(ref string errorMessage, int defaultPageNo = 0, int defaultPageSz = 100, string key = "pagingInfo")
        {
            int pageNo = defaultPageNo;
            int pageSize = defaultPageSz;
            string pagingInfo = WebSessionInfo.GetWebRequestHeaderValue(key);
            if (!string.IsNullOrWhiteSpace(pagingInfo))
            {
                // Splitting on ',' alone makes the token count decide the format: one token, two
                // tokens, or an error.
                string[] tokens = pagingInfo.Split(new char[] { ',' });
                if (tokens.Length == 1)
                {
                    try
                    {
                        pageNo = int.Parse(tokens[0].Trim());
                    }
                    catch
                    {
                        errorMessage = "Paging info definition error. Cannot convert [" + tokens[0].Trim() + "] to integer (page)";
                    }
                }
                else if (tokens.Length == 2)
                {
                    // If the page number parses but the size does not, pageNo keeps its parsed
                    // value while pageSize stays at the default and errorMessage is set.
                    try
                    {
                        pageNo = int.Parse(tokens[0].Trim());
                        pageSize = int.Parse(tokens[1].Trim());
                    }
                    catch
                    {
                        errorMessage = "Paging info definition error. Cannot convert [" + tokens[1].Trim() + "] to integer (size)";
                    }
                }
                else
                {
                    // Three or more tokens leave both values at their defaults.
                    errorMessage = "Paging info definition error. Cannot parse " + pagingInfo + ". Expected format is 'pageNo,pageSz'.";
                }
            }
            // The tuple is returned even when errorMessage was set, so callers must check the
            // message to know whether the values came from the header.
            return new Tuple<int, int>(pageNo, pageSize);
        }

        /// <summary>
        /// Parses the sorting header as an optional direction before ':' followed by
        /// comma-separated columns converted with CVWebUtil.ConvertToType. Failed conversions set
        /// errorMessage and are skipped rather than thrown. For example, "desc:Name,Size" gives
        /// descending with both columns if they convert.
        /// </summary>
        private Tuple<bool, List<T>> GetConvertSortingInfo<T>(ref string errorMessage, string key = "sortingInfo")
        {
            bool ascending = true;
            List<T> columns = new List<T>();
            string sortingInfo = WebSessionInfo.GetWebRequestHeaderValue(key);
            if (!string.IsNullOrWhiteSpace(sortingInfo))
            {
                // A ':' anywhere in the header means the first token is the direction.
                bool hasDirection = sortingInfo.IndexOf(':') != -1;
                // The header is split on both ':' and ',' at once, so the direction is tokens[0]
                // and the columns follow.
                string[] tokens = sortingInfo.Split(new char[] { ':', ',' });
                if (hasDirection)
                {
                    // Any direction that does not start with "asc", ignoring case, is descending;
                    // "DESC", "down" and an empty string all give false.
                    ascending = tokens[0].Trim().StartsWith("asc", StringComparison.InvariantCultureIgnoreCase);
                }
                // Without a direction every token is a column and the order stays ascending, so
                // "Name" gives (true, [Name]).
                for (int index = hasDirection ? 1 : 0; index < tokens.Length; index++)
                {
                    try
                    {
                        columns.Add(CVWebUtil.ConvertToType<T>(tokens[index].Trim()));
                    }
                    catch
                    {
                        // Each failed token overwrites the message, so only the last failure is
                        // reported while all good columns are kept.
                        errorMessage = "Sorting info definition error. Cannot parse [" + sortingInfo + "]. Cannot convert [" + tokens[index].Trim() + "] to [" + typeof(T).Name + "].";
                    }
                }
            }
            // An absent or blank header gives ascending with an empty column list.
            return new Tuple<bool, List<T>>(ascending, columns);
        }

        /// <summary>
        /// Same parsing as the overload above, but columns are converted with the TypeDescriptor
        /// converter for T and the header is read through GetConvertHeaderValue. A bad token fails
        /// the whole request instead of being skipped.
        /// </summary>
        private Tuple<bool, List<T>> GetConvertSortingInfo<T>(string key = "sortingInfo")
        {
            bool ascending = true;
            List<T> columns = new List<T>();
            string sortingInfo = GetConvertHeaderValue<string>("sortingInfo", string.Empty);
            if (!string.IsNullOrWhiteSpace(sortingInfo))
            {
                bool hasDirection = sortingInfo.IndexOf(':') != -1;
                string[] tokens = sortingInfo.Split(new char[] { ':', ',' });
                if (hasDirection)
                {
                    ascending = tokens[0].Trim().StartsWith("asc", StringComparison.InvariantCultureIgnoreCase);
                }
                for (int index = hasDirection ? 1 : 0; index < tokens.Length; index++)
                {
                    try
                    {
                        // For an enum T, the converter accepts member names such as "Name".
                        columns.Add((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(tokens[index].Trim()));
                    }
                    catch
                    {
                        Logger.Write(Severity.Error, "Sorting info definition error. Cannot parse [" + sortingInfo + "]. Cannot convert [" + tokens[index].Trim() + "] to [" + typeof(T).Name + "].");
                        // The parse error is logged with the full header text before the exception
                        // ends the request.
                        throw new ParameterException();
                    }
                }
            }
            return new Tuple<bool, List<T>>(ascending, columns);
        }

        /// <summary>
        /// Column set accepted by the inventory browse sorting header. Only whether any column was
        /// given and the direction are used afterwards, so the specific member does not change the
        /// result.
        /// </summary>
        private enum SortColumn
        {
            Any = 0,
            Name = 1,
        }
        #endregion
    }
}
#endregion
