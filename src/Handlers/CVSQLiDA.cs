namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// SQL Server operations on the databases of LiveSync SQL replication pairs.
    /// </summary>
    public class CVSQLiDA
    {
        /// <summary>Brings the pair's destination database online; gives the job that does it.</summary>
        public TMMsgMsg.JobResp ProcessDatabaseOnlineOperation(AppMsg.LiveSyncReplicationInfo replicationInfo, string action)
        {
            var req = new AppMsg.SQLDatabaseOperationReq { replicationId = replicationInfo.replicationId, taskId = replicationInfo.subTask.taskId, action = action };
            return CVWebUtil.Send<TMMsgMsg.JobResp>(req);
        }
    }
}
