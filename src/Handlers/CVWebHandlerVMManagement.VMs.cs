/*
 * Builds the CommServe requests for browsing hypervisors and VMs, VM groups, VM jobs, backups,
 * restores and Hedvig datastores, and sends them through CVWebUtil. Many results pass through
 * Found before they are returned. Lookups of one VM by guid go through VM, which takes the first
 * entry of GetVMStatusInfo's list. VM group reads go through VmGroups, which wraps one
 * SubClientEntity in an Associations and asks CVSubclient. The three restores share Restore and
 * differ only in two flags; datastore changes share DatastoreOperation, which writes the operation
 * type into the caller's request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Browsing hypervisors and VMs, VM groups, VM jobs, backups and restores, and Hedvig datastores.
    /// </summary>
    public partial class CVWebHandlerVMManagement
    {
        #region Browse

        public EVGuiMsg.VMBrowseResp BrowseVSPseudoClientInventory(int pseudoClientId, string server, string login, string encryptedPassword, string inventoryPath, string vmDelimiter, string vmdkDelimiter, int sortColumnAndDirection, int userId, int localeId)
        {
            // The inventory path is sent as entityName, and sortColumnAndDirection as
            // sortDirection. Credentials are sent only when a server is named; with a null or
            // empty server they are null even when a login is given. The password is passed
            // through as given, with no encryption here.
            var req = new EVGuiMsg.VMBrowseReq
            {
                pseudoClientId = pseudoClientId, server = server, entityName = inventoryPath, sortDirection = sortColumnAndDirection,
                credentials = string.IsNullOrEmpty(server) ? null : new CommonMsg.UserPassword { userName = login, password = encryptedPassword }
            };
            return Found(CVWebUtil.Send<EVGuiMsg.VMBrowseResp>(req));
        }

        /// <summary>The hypervisor's entities under the entity; a failure is given as a CVGuiMsg.GenericResp.</summary>
        public object GetVMDestinations(int pseudoClientId, EVGuiMsg.VMBrowseReqType requestType, string entityName, string browseHost, string server, CommonMsg.VSVendor vendor, Tuple<string, string, string> credentials, bool includeVms, string filter, int userId, int localeId, int proxyId)
        {
            var req = new EVGuiMsg.VMBrowseReq
            {
                pseudoClientId = pseudoClientId, requestType = requestType, entityName = entityName, browseHost = browseHost, server = server, vendor = vendor,
                includeVMs = includeVms, filter = filter, proxyId = proxyId,
                credentials = credentials == null ? null : new CommonMsg.UserPassword { userName = credentials.Item1, password = credentials.Item2 }
            };
            EVGuiMsg.VMBrowseResp resp = CVWebUtil.Send<EVGuiMsg.VMBrowseResp>(req);
            // On success the browse response itself is returned. On failure only the code and
            // message come back, in a CVGuiMsg.GenericResp, so callers must check the returned
            // object's type.
            return resp.errorCode == 0 ? resp : new CVGuiMsg.GenericResp { errorCode = resp.errorCode, errorMessage = resp.errorMessage };
        }

        public EVGuiMsg.VMBrowseResp GetVMDestinations2(string pseudoClientId, EVGuiMsg.VMBrowseReqType requestType, string server, CommonMsg.VSVendor vendor, string userName, string password, string domain, string hostName, bool includeVms)
        {
            var req = new EVGuiMsg.VMBrowseReq
            {
                pseudoClientId = CVWebUtil.ConvertToType<int>(pseudoClientId), requestType = requestType, server = server, vendor = vendor, browseHost = hostName,
                includeVMs = includeVms, credentials = new CommonMsg.UserPassword { userName = userName, password = password }
            };
            return Found(CVWebUtil.Send<EVGuiMsg.VMBrowseResp>(req));
        }

        public IdaMsg.BrowseVMGuestResp BrowseVMGuestContent(int pseudoClientId, string vmGuid, string login, string password, string server, string serverLogin, string serverPassword, string path, bool foldersOnly)
        {
            // The guest login and password travel as guestCredentials; the server is sent by name
            // with no server credentials.
            var req = new IdaMsg.BrowseVMGuestReq { pseudoClientId = pseudoClientId, vmGuid = vmGuid, server = server, path = path, foldersOnly = foldersOnly, guestCredentials = new CommonMsg.UserPassword { userName = login, password = password } };
            return Found(CVWebUtil.Send<IdaMsg.BrowseVMGuestResp>(req));
        }

        public AppMsg.VMStatusInfoResp BrowseVMDetails(string vmGuid, int pseudoClientId, int instanceId, int proxyClientId, bool snapshots, bool disks, bool networks, bool toolsStatus)
        {
            // Each bool asks for one kind of detail, and all four are sent as given.
            var req = new IdaMsg.BrowseVMDetailsReq
            {
                vmGuid = vmGuid, pseudoClientId = pseudoClientId, instanceId = instanceId, proxyClientId = proxyClientId,
                snapshots = snapshots, disks = disks, networks = networks, toolsStatus = toolsStatus
            };
            return Found(CVWebUtil.Send<AppMsg.VMStatusInfoResp>(req));
        }

        public AppMsg.GetVendorsResp GetVendors() => CVWebUtil.Send<AppMsg.GetVendorsResp>(new AppMsg.GetVendorsReq());

        /// <summary>The datastores of the hypervisors.</summary>
        public EVGuiMsg.VMBrowseResp GetVolumes() => CVWebUtil.Send<EVGuiMsg.VMBrowseResp>(new EVGuiMsg.VMBrowseReq { requestType = EVGuiMsg.VMBrowseReqType.browseTreeReq, filter = "datastore" });

        /// <summary>
        /// Asks for the VM by guid with user and locale 0 and takes element 0 of vmStatusInfoList,
        /// so a response with an empty list throws when it is indexed.
        /// </summary>
        private AppMsg.VMStatusInfo VM(string vmGuid) => Found(GetVMStatusInfo(vmGuid, 0, 0).Item1).vmStatusInfoList[0];

        /// <summary>
        /// The VM's vmGroupId is read as its subclient id.
        /// </summary>
        public int GetVMSubclientId(string vmGuid) => VM(vmGuid).vmGroupId;

        /// <summary>
        /// A VM whose nics is null gives an empty list.
        /// </summary>
        public List<IdaMsg.VMNic> GetVMNicsList(string vmGuid, NameValueCollection queryParams) => VM(vmGuid).nics ?? new List<IdaMsg.VMNic>();

        public IdaMsg.GetVMDiskConfigResp GetVMDiskConfig(IdaMsg.GetVMDiskConfigReq req, int userId, int localeId)
        {
            // A null request is sent as null without a user.
            if (req != null) req.user = User(userId);
            return CVWebUtil.Send<IdaMsg.GetVMDiskConfigResp>(req);
        }

        public AppMsg.VMStatusInfoResp GetVMInfo(IdaMsg.GetVMInfoReq req) => CVWebUtil.Send<AppMsg.VMStatusInfoResp>(req);

        public AppMsg.VSPseudoClientsResponse GetVSPseudoClientsForPermission(int permissionId, CommonMsg.VSVendor vendor, bool filterAdminClient)
        {
            // The permission id, vendor and filterAdminClient flag go into the request as given.
            return CVWebUtil.Send<AppMsg.VSPseudoClientsResponse>(new AppMsg.VSPseudoClientsForPermissionReq { permissionId = permissionId, vendor = vendor, filterAdminClient = filterAdminClient });
        }

        public ApiMsg.GenericResp SetRecoveryPoint(IdaMsg.SetLiveBrowseRecoveryPointsReq req) => CVWebUtil.Send<ApiMsg.GenericResp>(req);

        public AppMsg.GetProxiesResp GetProxies(CvEntitiesMsg.EntityType entityType, int entityId, int jobId, bool isClientGroup, int userId, int localeId)
        {
            return CVWebUtil.Send<AppMsg.GetProxiesResp>(new AppMsg.GetProxiesReq { entityType = entityType, entityId = entityId, jobId = jobId, isClientGroup = isClientGroup });
        }

        /// <summary>The content (vApps) that each VM group of a vCloud Director client protects.</summary>
        public List<ApiMsg.VCloudHypervisorContent> GetVCloudHypervisorContent(List<AppMsg.GetSubClientPropertiesResponse> subclients)
        {
            // Responses with a nonzero errorCode are dropped, and a null content list becomes
            // empty. Example: one failed response and one listing groups 5 and 7 give two entries,
            // for groups 5 and 7.
            return subclients.Where(s => s.errorCode == 0).SelectMany(s => s.subClientProperties).Select(s => new ApiMsg.VCloudHypervisorContent
            {
                vmGroupId = s.subClientEntity.subclientId, vmGroupName = s.subClientEntity.subclientName, content = s.content ?? new List<string>()
            }).ToList();
        }

        #endregion

        #region VM groups

        private static AppMsg.GetSubClientPropertiesResponse VmGroups(CvEntitiesMsg.SubClientEntity entity)
        {
            // Only the one entity is in the association, so the lookup is by whatever fields it
            // carries.
            var association = new AppMsg.Associations { entity = new List<CvEntitiesMsg.SubClientEntity> { entity } };
            // Sent with user and locale 0.
            return Found(new CVSubclient().GetSubclientProperties(association, 0, 0));
        }

        /// <summary>
        /// Only clientName is set, so the entity's ids stay 0 and the lookup goes by name.
        /// </summary>
        public AppMsg.GetSubClientPropertiesResponse GetAllVmGroups(string clientName, bool dataRequired) => VmGroups(new CvEntitiesMsg.SubClientEntity { clientName = clientName });

        /// <summary>
        /// Only subclientId is set, so the lookup goes by the group's id.
        /// </summary>
        public AppMsg.GetSubClientPropertiesResponse GetVmGroupDetails(int vmGroupId) => VmGroups(new CvEntitiesMsg.SubClientEntity { subclientId = vmGroupId });

        public AppMsg.GetSubClientPropertiesResponse CreateVmGroup(ApiMsg.VMGroupReq request, AppMsg.Associations association)
        {
            // Create names the client through the association; update and delete name the group by
            // vmGroupId instead.
            return CVWebUtil.Send<AppMsg.GetSubClientPropertiesResponse>(new AppMsg.VMGroupOperationReq { operation = AppMsg.VMGroupOperation.CREATE, group = request, association = association });
        }

        public AppMsg.GetSubClientPropertiesResponse UpdateVmGroup(int vmGroupId, ApiMsg.VMGroupReq request)
        {
            return CVWebUtil.Send<AppMsg.GetSubClientPropertiesResponse>(new AppMsg.VMGroupOperationReq { operation = AppMsg.VMGroupOperation.UPDATE, vmGroupId = vmGroupId, group = request });
        }

        public AppMsg.GetSubClientPropertiesResponse DeleteVmGroup(int vmGroupId)
        {
            return CVWebUtil.Send<AppMsg.GetSubClientPropertiesResponse>(new AppMsg.VMGroupOperationReq { operation = AppMsg.VMGroupOperation.DELETE, vmGroupId = vmGroupId });
        }

        #endregion

        #region Jobs, backups and restores

        public AppMsg.VMStatusInfoResp GetVMsforJob(int jobId, TMMsgMsg.MediaBrowseOption mediaBrowseOption)
        {
            // The job id and media browse option are sent as given, and the result goes through
            // Found.
            return Found(CVWebUtil.Send<AppMsg.VMStatusInfoResp>(new JobManagerMsg.GetJobVMsReq { jobId = jobId, mediaBrowseOption = mediaBrowseOption }));
        }

        public JobManagerMsg.JobListResp GetVMJobs(string vmGuid, string completedJobLookupTime, string jobTypeList, string statusList, string showAgedJobs, string backupLevel, NameValueCollection queryParams)
        {
            // The filters stay the strings the caller gave, with no parsing here.
            var req = new JobManagerMsg.GetVMJobsReq { vmGuid = vmGuid, completedJobLookupTime = completedJobLookupTime, jobTypeList = jobTypeList, statusList = statusList, showAgedJobs = showAgedJobs, backupLevel = backupLevel };
            return Found(CVWebUtil.Send<JobManagerMsg.JobListResp>(req));
        }

        public TMMsgMsg.JobResp PerformVMBackup(string vmGuid, TMMsgMsg.BackupLevel backupLevel)
        {
            // Sent through PerformVMOperation as a backup operation, with user and locale 0.
            return PerformVMOperation(new TMMsgMsg.VMProvisioningOption { operationType = TMMsgMsg.VMOperationType.backup, vmGuid = vmGuid, backupLevel = backupLevel }, 0, 0);
        }

        private static TMMsgMsg.JobResp Restore(ApiMsg.VMRestoreReq req, string vmGuid, bool inPlace, bool fileLevel)
        {
            // The public restores pass the flags as follows: full VM in place is inPlace true and
            // fileLevel false, file-level in place is true and true, and file-level out of place
            // is false and true.
            return CVWebUtil.Send<TMMsgMsg.JobResp>(new ApiMsg.VMRestoreJobReq { restore = req, vmGuid = vmGuid, inPlace = inPlace, fileLevel = fileLevel });
        }

        public TMMsgMsg.JobResp PerformFullVMRestoreInplace(ApiMsg.VMRestoreReq req, string vmGuid) => Restore(req, vmGuid, true, false);

        public TMMsgMsg.JobResp PerformVMFileLevelRestoreInPlace(ApiMsg.VMRestoreReq req, string vmGuid) => Restore(req, vmGuid, true, true);

        public TMMsgMsg.JobResp PerformVMFileLevelRestoreOutPlace(ApiMsg.VMRestoreReq req, string vmGuid) => Restore(req, vmGuid, false, true);

        #endregion

        #region Hedvig datastores

        private static IdaMsg.GetHedvigDatastoresResp DatastoreOperation(TMMsgMsg.VMProvisioningOption request, TMMsgMsg.VMOperationType operationType)
        {
            // The caller's request is changed, since its operationType is overwritten; a null
            // request is sent as null.
            if (request != null) request.operationType = operationType;
            return CVWebUtil.Send<IdaMsg.GetHedvigDatastoresResp>(request);
        }

        public IdaMsg.GetHedvigDatastoresResp CreateHedvigDatastore(TMMsgMsg.VMProvisioningOption request) => DatastoreOperation(request, TMMsgMsg.VMOperationType.createDatastore);

        public IdaMsg.GetHedvigDatastoresResp EditHedvigDatastore(TMMsgMsg.VMProvisioningOption request) => DatastoreOperation(request, TMMsgMsg.VMOperationType.editDatastore);

        public IdaMsg.GetHedvigDatastoresResp DeleteHedvigDatastore(TMMsgMsg.VMProvisioningOption request) => DatastoreOperation(request, TMMsgMsg.VMOperationType.deleteDatastore);

        public IdaMsg.GetHedvigDatastoresResp GetHedvigDatastores(int propertyLevel, int clientId, string vmHost, int distributeStorageId)
        {
            // The four values go into the request as given.
            return CVWebUtil.Send<IdaMsg.GetHedvigDatastoresResp>(new IdaMsg.GetHedvigDatastoresReq { propertyLevel = propertyLevel, clientId = clientId, vmHost = vmHost, distributeStorageId = distributeStorageId });
        }

        #endregion
    }
}
