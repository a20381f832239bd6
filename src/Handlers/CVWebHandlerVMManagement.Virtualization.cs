/*
 * Builds the virtualization messages for the handler from route arguments, sends each one through
 * CVWebUtil.Send or SendCheck, and returns the decoded reply; no state is kept between calls.
 * Calls that use Found turn a reply with a nonzero errorCode into a 404 HandlerException, while
 * the others hand error replies back to the caller. Several entry points only fill in fixed values
 * and delegate: replication goes through PerformDRVMOperationRequest, group backup goes through
 * PerformVMOperation, and every DR group call goes through DRGroupRequest. Requests passed in by
 * the caller can be changed in place before sending.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Virtualization: DR operations, hypervisors and their inventory, VM information and DR groups.
    /// </summary>
    public partial class CVWebHandlerVMManagement
    {
        /// <summary>A reply with an error is a 404 carrying the reply; otherwise the reply.</summary>
        private static T Found<T>(T reply) where T : XmlManagedMsg.ProcessingInfoBase
        {
            // An errorCode of 0 returns the reply unchanged. Any other code, for example 5, throws
            // a 404 whose ErrorData is the whole reply. If the reply's errorMessage is null, the
            // exception's message falls back to the status name, "NotFound".
            return reply.errorCode == 0 ? reply : throw new HandlerException(HttpStatusCode.NotFound, reply, reply.errorMessage);
        }

        #region DR operations

        public TMMsgMsg.JobResp PerformDRVMOperationRequest(ApiMsg.DRVMOperationRequest req, TMMsgMsg.DROrchestrationType operationType, string vmGuid, int userId, int localeId)
        {
            // The caller's request travels as options beside the orchestration type and the VM
            // guid. The user entity is rebuilt from userId, so whatever user the caller put in the
            // body is not the one sent.
            var option = new TMMsgMsg.DROrchestrationOption { user = User(userId), operationType = operationType, vmGuid = vmGuid, options = req };
            return CVWebUtil.Send<TMMsgMsg.JobResp>(option);
        }

        public TMMsgMsg.JobResp PerformDRVMReplicationRequest(ApiMsg.DRVMOperationRequest req, string vmGuid, int userId, int localeId)
        {
            // Replication is the same DR orchestration message with operationType fixed to
            // dr_replication.
            return PerformDRVMOperationRequest(req, TMMsgMsg.DROrchestrationType.dr_replication, vmGuid, userId, localeId);
        }

        public TMMsgMsg.JobResp PerformReplicationGroupOperation(TMMsgMsg.TaskOpType opType, int replicationGroupId, int userId, int localeId)
        {
            // Only enable, disable and delete have their own group operation. Every other
            // TaskOpType falls to Replicate, so the failover, test boot and failback group
            // operations cannot be reached through this method.
            ApiMsg.ReplicationGroupOpType groupOp = opType switch
            {
                TMMsgMsg.TaskOpType.taskOpEnable => ApiMsg.ReplicationGroupOpType.Enable,
                TMMsgMsg.TaskOpType.taskOpDisable => ApiMsg.ReplicationGroupOpType.Disable,
                TMMsgMsg.TaskOpType.taskOpDelete => ApiMsg.ReplicationGroupOpType.Delete,
                _ => ApiMsg.ReplicationGroupOpType.Replicate
            };
            return ReplicationGroupOperation(replicationGroupId, groupOp, 0, userId);
        }

        public TMMsgMsg.JobResp PerformVMGroupBackup(int vmGroupId, int userId, int localeId)
        {
            // Only vmGroupId is set, so the option names a whole VM group and no single VM.
            // PerformVMOperation stamps the user before sending.
            return PerformVMOperation(new TMMsgMsg.VMProvisioningOption { operationType = TMMsgMsg.VMOperationType.backup, vmGroupId = vmGroupId }, userId, localeId);
        }

        /// <summary>Restores the VM, or every VM of the group, out of place.</summary>
        public TMMsgMsg.JobResp PerformFullVMRestoreOutplace(ApiMsg.VMRestoreReq req, NameValueCollection queryParams, string vmGuid, int vmGroupId = 0)
        {
            // diskBrowse is true only when the query parameter is exactly "true", using an ordinal
            // string compare. "True", "1" or a missing parameter all give false. inPlace and
            // fileLevel keep their default of false, and a vmGroupId of 0 leaves the job on the
            // single VM.
            var job = new ApiMsg.VMRestoreJobReq { restore = req, vmGuid = vmGuid, vmGroupId = vmGroupId, diskBrowse = queryParams["vsDiskBrowse"] == "true" };
            return CVWebUtil.Send<TMMsgMsg.JobResp>(job);
        }

        #endregion

        #region VMs and hypervisors

        public AppMsg.VMStatusInfoResp GetVSPseudoClientInventory(int pseudoClientId, uint localeId)
        {
            // The reply comes back whatever its errorCode is, so callers have to check it
            // themselves. GetPseudoClientVMInfoV2 does this through Found.
            return CVWebUtil.Send<AppMsg.VMStatusInfoResp>(new AppMsg.VSPseudoClientInventoryReq { pseudoClientId = pseudoClientId });
        }

        /// <summary>
        /// hostId is the pseudo client id, and an error reply becomes a 404.
        /// </summary>
        public AppMsg.VMStatusInfoResp GetPseudoClientVMInfoV2(int hostId) => Found(GetVSPseudoClientInventory(hostId, 0));

        /// <summary>The VMs of the entity cache that match the filters.</summary>
        public (AppMsg.VMStatusInfoResp, bool) GetVMStatusInfo(CommonMsg.VSVendor vendor, Dictionary<string, object> filters)
        {
            // Each filter entry becomes a name/value pair whose value is rendered as a string. For
            // example, {"companyId": 3} is sent as name "companyId" with value "3", and a null
            // value is sent as an empty string.
            var req = new AppMsg.VMEntityCacheReq { vendor = vendor, filters = filters.Select(f => new CvEntitiesMsg.NameValue { name = f.Key, value = Convert.ToString(f.Value) }).ToList() };
            // The bool is true only when the reply's errorCode is 0. The caller decides what a
            // failure means.
            return CVWebUtil.SendCheck<AppMsg.VMStatusInfoResp>(req);
        }

        public (AppMsg.VMStatusInfoResp, bool) GetVMStatusInfo(int pseudoClientId, int instanceId, AppMsg.ListPropertyLevels propertyLevel, AppMsg.VmStatusEnum status, long fromTime, long toTime, bool includeDeleted, bool referCurrentState)
        {
            // The instanceId argument is sent as the request's vmGroupId.
            var req = new AppMsg.VMStatusInfoReq
            {
                pseudoClientId = pseudoClientId, vmGroupId = instanceId, propertyLevel = propertyLevel, status = status,
                fromTime = fromTime, toTime = toTime, includeDeleted = includeDeleted, referCurrentState = referCurrentState
            };
            return CVWebUtil.SendCheck<AppMsg.VMStatusInfoResp>(req);
        }

        public AppMsg.VSPseudoClientsResponse GetVMPseudoClientListV2(AppMsg.VSPseudoClientsRequest req, int companyId)
        {
            // A null request is replaced by an empty one, which has no user, no provider and a
            // clientId of 0.
            return CVWebUtil.Send<AppMsg.VSPseudoClientsResponse>(req ?? new AppMsg.VSPseudoClientsRequest());
        }

        public List<CvEntitiesMsg.ClientEntity> GetHypervisorProxies(int hypervisorId)
        {
            // An error reply becomes a 404. Otherwise the proxies of the first client entry in the
            // reply are returned.
            return Found(CVWebUtil.Send<AppMsg.VSPseudoClientsResponse>(new AppMsg.VSPseudoClientsRequest { clientId = hypervisorId })).client[0].proxies;
        }

        /// <summary>Browses the hypervisor's inventory under the entity.</summary>
        public EVGuiMsg.VMBrowseResp GetVMDestinationInfoV2(int hostId, EVGuiMsg.VMBrowseReqType requestType, string entityName, string browseHost, string proxyGuid, CommonMsg.VSVendor vendor, Tuple<string, string, string> credentials, bool includeVms, string filter)
        {
            // proxyGuid is sent in the server field. Only the first two tuple items are used, as
            // user name and password, and null credentials send no UserPassword at all.
            var req = new EVGuiMsg.VMBrowseReq
            {
                pseudoClientId = hostId, requestType = requestType, entityName = entityName, browseHost = browseHost, server = proxyGuid, vendor = vendor, includeVMs = includeVms, filter = filter,
                credentials = credentials == null ? null : new CommonMsg.UserPassword { userName = credentials.Item1, password = credentials.Item2 }
            };
            return Found(CVWebUtil.Send<EVGuiMsg.VMBrowseResp>(req));
        }

        public ApiMsg.GenericResp UpdateHypervisorDetails(int clientId, string clientName, ApiMsg.UpdateHyperVisorDetailsReq req)
        {
            // The caller's request object is changed in place, with its password replaced by the
            // encrypted form. A null request or a null password is sent without encryption.
            if (req?.password != null) req.password = CVClient.Encrypt(req.password);
            // The association names the hypervisor by id, by name, or by both.
            var update = new AppMsg.UpdatePseudoClientRequest { association = GetClientAssociation(clientId, clientName), details = req };
            return CVWebUtil.Send<ApiMsg.GenericResp>(update);
        }

        /// <summary>The association of the client named by id or by name.</summary>
        public AppMsg.Associations GetClientAssociation(int clientId, string clientName)
        {
            // An empty name is sent as null, so the client is identified by clientId alone. For
            // example, (42, "") becomes clientId 42 with clientName null.
            var entity = new CvEntitiesMsg.SubClientEntity { clientId = clientId, clientName = string.IsNullOrEmpty(clientName) ? null : clientName };
            return new AppMsg.Associations { entity = new List<CvEntitiesMsg.SubClientEntity> { entity } };
        }

        #endregion

        #region DR groups

        /// <summary>
        /// Every DR group call, including create, update and delete, decodes its reply as
        /// GetDRGroupsResp. A null request makes Send throw ParameterException.
        /// </summary>
        private static ApiMsg.GetDRGroupsResp DRGroupRequest(object req) => CVWebUtil.Send<ApiMsg.GetDRGroupsResp>(req);

        /// <summary>
        /// advanced is always true here, so one group's details come back with the advanced
        /// properties.
        /// </summary>
        public ApiMsg.GetDRGroupsResp GetDRGroupDetails(int drGroupId) => DRGroupRequest(new ApiMsg.GetDRGroupsReq { drGroupId = drGroupId, advanced = true });

        public ApiMsg.GetDRGroupsResp GetDRGroups(bool advanced, IdaMsg.VAppOperation operationType)
        {
            return DRGroupRequest(new ApiMsg.GetDRGroupsReq { advanced = advanced, operationType = operationType });
        }

        public AppMsg.VMStatusInfoResp GetDRGroupClientList(int clientId, int entityType, int entityId)
        {
            return CVWebUtil.Send<AppMsg.VMStatusInfoResp>(new ApiMsg.DRGroupClientListReq { sourceClientId = clientId, entityType = entityType, entityId = entityId });
        }

        public JobManagerMsg.JobListResp GetDRGroupJobStats(int jobId, int drGroupId, int replicationId, int clientId)
        {
            return CVWebUtil.Send<JobManagerMsg.JobListResp>(new ApiMsg.DRGroupJobStatsReq { jobId = jobId, drGroupId = drGroupId, replicationId = replicationId, clientId = clientId });
        }

        public ApiMsg.GetDRGroupsResp CreateDRGroup(ApiMsg.VirtualAppReq req)
        {
            // Forcing drGroupId to 0 makes the message a create, even when the body carries an id.
            if (req != null) req.drGroupId = 0;
            return DRGroupRequest(req);
        }

        public ApiMsg.GetDRGroupsResp UpdateDRGroup(int drGroupId, ApiMsg.VirtualAppReq req)
        {
            // The id from the route overrides any id in the body. The rest of the body is sent as
            // given.
            if (req != null) req.drGroupId = drGroupId;
            return DRGroupRequest(req);
        }

        /// <summary>
        /// A VirtualAppReq carrying the id, with delete set and no vApp, asks for the group to be
        /// removed.
        /// </summary>
        public ApiMsg.GetDRGroupsResp DeleteDRGroup(int drGroupId, int userId, int localeId) => DRGroupRequest(new ApiMsg.VirtualAppReq { drGroupId = drGroupId, delete = true });

        public TMMsgMsg.JobResp PerformAutoFailover(ApiMsg.AutoFailoverOpReq req) => CVWebUtil.Send<TMMsgMsg.JobResp>(req);

        #endregion
    }
}
