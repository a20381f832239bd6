/*
 * Turns each replication operation into a CommServe request and sends it through CVWebUtil, some
 * with Send and some with SendCheck, whose response-and-flag pair is handed back unchanged.
 * Several methods set the request's user from userId first, which changes the caller's object.
 * Every replication group operation goes through ReplicationGroupOperation with a group id, an
 * operation type and a recovery point time. String group ids are parsed by GroupId first, so a bad
 * id fails before any request is built.
 */
using BlockReplicationMsg;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Replication: VM replication monitors and groups, continuous (block level) replication pairs
    /// and their options.
    /// </summary>
    public partial class CVWebHandlerVMManagement
    {
        #region Streaming (VM) replication

        public (AppMsg.GetVSAReplicationResp, bool) GetStreamingReplicationMonitors(AppMsg.GetVSAReplicationReq req, int userId, int localeId)
        {
            // The incoming request is changed in place: any user it carried is overwritten.
            req.user = User(userId);
            return CVWebUtil.SendCheck<AppMsg.GetVSAReplicationResp>(req);
        }

        public ApiMsg.GenericResp UpdateStreamingReplicationMonitors(AppMsg.SetVSAReplicationReq req, int userId, int localeId)
        {
            req.user = User(userId);
            return CVWebUtil.Send<ApiMsg.GenericResp>(req);
        }

        public TMMsgMsg.JobResp PerformReverseReplication(TMMsgMsg.DROrchestrationOption req, int userId, int localeId)
        {
            req.user = User(userId);
            return CVWebUtil.Send<TMMsgMsg.JobResp>(req);
        }

        #endregion

        #region Replication groups

        public ApiMsg.GetReplicationGroupsResp GetReplicationGroupDetails(int replicationGroupId, int userId, int localeId)
        {
            return CVWebUtil.Send<ApiMsg.GetReplicationGroupsResp>(new ApiMsg.GetReplicationGroupsReq { user = User(userId), replicationGroupId = replicationGroupId });
        }

        /// <summary>
        /// The list is the same request as the details, sent with group id 0.
        /// </summary>
        public ApiMsg.GetReplicationGroupsResp GetReplicationGroupList(int userId, int localeId) => GetReplicationGroupDetails(0, userId, localeId);

        public ApiMsg.GetReplicationGroupsResp CreateReplicationGroup(ApiMsg.CreateReplicationGroupReq req, int userId, int localeId)
        {
            // A null request skips setting the user and is handed to Send as null.
            if (req != null) req.user = User(userId);
            return CVWebUtil.Send<ApiMsg.GetReplicationGroupsResp>(req);
        }

        public ApiMsg.GetReplicationGroupsResp ModifyReplicationGroup(int replicationGroupId, ApiMsg.ModifyReplicationGroupReq req, int userId, int localeId)
        {
            if (req != null)
            {
                req.user = User(userId);
                // The id from the caller overrides any group id the body carried.
                req.replicationGroupId = replicationGroupId;
            }
            return CVWebUtil.Send<ApiMsg.GetReplicationGroupsResp>(req);
        }

        /// <summary>
        /// Failover, failback, enable, disable and delete all build this one request. Only failover
        /// and failback pass a recovery point time of their own; the others send 0.
        /// </summary>
        private static TMMsgMsg.JobResp ReplicationGroupOperation(int replicationGroupId, ApiMsg.ReplicationGroupOpType opType, int recoveryPointTime, int userId)
        {
            var req = new ApiMsg.ReplicationGroupOperationReq { user = User(userId), replicationGroupId = replicationGroupId, opType = opType, recoveryPointTime = recoveryPointTime };
            return CVWebUtil.Send<TMMsgMsg.JobResp>(req);
        }

        private static int GroupId(string replicationGroupId)
        {
            // Example: "12" gives 12, while "abc" throws ParameterException with "Invalid
            // replication group id [abc]". A null id also throws, with empty brackets.
            return int.TryParse(replicationGroupId, out int id) ? id : throw new ParameterException("Invalid replication group id [" + replicationGroupId + "]");
        }

        public TMMsgMsg.JobResp FailoverFailbackReplicationGroup(string replicationGroupId, ApiMsg.ReplicationGroupOpType opType, int recoveryPointTime, int userId, int localeId)
        {
            return ReplicationGroupOperation(GroupId(replicationGroupId), opType, recoveryPointTime, userId);
        }

        public TMMsgMsg.JobResp EnableDisableReplicationGroup(string replicationGroupId, int userId, int localeId, bool enable)
        {
            // true sends Enable and false sends Disable, both with recovery point time 0.
            return ReplicationGroupOperation(GroupId(replicationGroupId), enable ? ApiMsg.ReplicationGroupOpType.Enable : ApiMsg.ReplicationGroupOpType.Disable, 0, userId);
        }

        /// <summary>
        /// This method takes no user, so 0 is passed as the user id to build the request's user.
        /// </summary>
        public TMMsgMsg.JobResp DeleteReplicationGroup(int replicationGroupId) => ReplicationGroupOperation(replicationGroupId, ApiMsg.ReplicationGroupOpType.Delete, 0, 0);

        #endregion

        #region Continuous (block level) replication

        public (ApiMsg.GenericResp, bool) UpdateContinuousReplicationMonitors(SetBlockReplicationInfoReq req, int userId, int localeId)
        {
            // Unlike PerformReplicationMonitorOperation, this sends the request without setting
            // its user.
            return CVWebUtil.SendCheck<ApiMsg.GenericResp>(req);
        }

        public (ApiMsg.GenericResp, bool) DeleteContinuousReplicationMonitors(BLRDeletePairReq req, int userId, int localeId)
        {
            return CVWebUtil.SendCheck<ApiMsg.GenericResp>(req);
        }

        public (TMMsgMsg.JobResp, bool) PerformReplicationMonitorOperation(BLRVMOpReq req, int userId, int localeId)
        {
            // Only this continuous-replication operation sets the user, and it skips that for a
            // null request.
            if (req != null) req.user = User(userId);
            return CVWebUtil.SendCheck<TMMsgMsg.JobResp>(req);
        }

        public GetBlockReplicationBootInfoResp GetContinuousReplicationMonitorBootInfo(int replicationPairId, int bootType, bool latest)
        {
            // latest is sent as given, next to the pair id and boot type.
            return CVWebUtil.Send<GetBlockReplicationBootInfoResp>(new GetBlockReplicationBootInfoReq { pairId = replicationPairId, bootType = bootType, latest = latest });
        }

        public ApiMsg.GenericResp UpdateContinuousReplicationMonitorBootInfo(SetBlockReplicationBootInfoReq req) => CVWebUtil.Send<ApiMsg.GenericResp>(req);

        public ApiMsg.GenericResp UpdateContinuousReplicationMonitorRecoveryOptions(BLRUpdateRecoveryOptionsReq req) => CVWebUtil.Send<ApiMsg.GenericResp>(req);

        public (ApiMsg.GenericResp, bool) UpdateReplicationMonitorRecoveryOptions(BLRUpdateRecoveryOptionsReq req, int userId, int localeId)
        {
            // Sends the same request type as UpdateContinuousReplicationMonitorRecoveryOptions,
            // but returns SendCheck's pair instead of the bare response.
            return CVWebUtil.SendCheck<ApiMsg.GenericResp>(req);
        }

        public ApiMsg.GenericResp UpdateReplicationRecoveryOptions(TMMsgMsg.UpdateReplicationOverrideOptionsReq req, int userId, int localeId)
        {
            return CVWebUtil.Send<ApiMsg.GenericResp>(req);
        }

        public GetVmScaleInfoResp GetContinuousReplicationMonitorVmScaleInfo(int subclientId, string vmUuid, int destProxyClientId)
        {
            // The three values go into the request as given, with no check here.
            return CVWebUtil.Send<GetVmScaleInfoResp>(new GetVmScaleInfoReq { subclientId = subclientId, vmUuid = vmUuid, destProxyClientId = destProxyClientId });
        }

        public EVGuiMsg.RPStoreLibraryResp PerformReplicationStoreOperation(EVGuiMsg.RPStoreLibraryReq req) => CVWebUtil.Send<EVGuiMsg.RPStoreLibraryResp>(req);

        public EVGuiMsg.SetBlockLevelReplicationResponse CreateContinuousReplicationGroup(EVGuiMsg.SetBlockLevelReplicationRequest req)
        {
            return CVWebUtil.Send<EVGuiMsg.SetBlockLevelReplicationResponse>(req);
        }

        public GetReplicationStatisticsResp GetReplicationStatistics(int pairId)
        {
            return CVWebUtil.Send<GetReplicationStatisticsResp>(new GetReplicationStatisticsReq { pairId = pairId });
        }

        /// <summary>
        /// The request carries no fields.
        /// </summary>
        public GetEligibleBLRClientsResp GetEligibleBLRClients() => CVWebUtil.Send<GetEligibleBLRClientsResp>(new GetEligibleBLRClientsReq());

        #endregion
    }
}
