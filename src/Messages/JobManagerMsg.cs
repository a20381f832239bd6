using System.Collections.Generic;
using XmlManagedMsg;

namespace JobManagerMsg
{
    /// <summary>A job and the entity it ran on (entityType vm, vmGroup, drGroup, replicationGroup or client).</summary>
    public class JobInfo
    {
        public int jobId; public string operation; public string entityType, entityId, entityName;
        public int userId; public string status; public string backupCopyStatus;
        public string backupLevel; public long startTime; public bool isAged;
    }

    /// <summary>The VMs that a job ran on.</summary>
    public class GetJobVMsReq { public int jobId; public TMMsgMsg.MediaBrowseOption mediaBrowseOption; }

    /// <summary>A VM's jobs; the lists are comma separated, the lookup time in seconds back from now.</summary>
    public class GetVMJobsReq { public string vmGuid, completedJobLookupTime, jobTypeList, statusList, showAgedJobs, backupLevel; }

    public class JobGetIndexInfoReq
    {
        public long jobId; public bool getBackupCopyInfo;
        public CvEntitiesMsg.GenericEntity vmSourceClient, vmClient;
    }

    public class JobListResp : ProcessingInfoBase { public List<JobInfo> jobs; public int running, completed, failed; }
}
