namespace JobManagerMsg
{
    public class JobInfo { public int jobId; public string operation; public string entityName; public int userId; public string status; }
}
