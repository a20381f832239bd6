namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Jobs on the CommServe.
    /// </summary>
    public class CVJob
    {
        /// <summary>The backup jobs of the job id, VM group, hypervisor or VM asked for, with their backup copy status.</summary>
        public JobManagerMsg.JobListResp GetVSABackupCopyStatusHandler(JobManagerMsg.JobGetIndexInfoReq req, int userId, int localeId)
        {
            return CVWebUtil.Send<JobManagerMsg.JobListResp>(req);
        }
    }
}
