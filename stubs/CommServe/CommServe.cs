// STAND-IN: this is not the CommServe. It is a small program that answers the web server's XML
// request messages on loopback, as the CommServe would, from the sample estate in estate.xml
// beside it and from what the requests create, change and delete while it runs. It commands no
// backup client or hypervisor: the jobs that it starts are records in its own state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using XmlManagedMsg;

namespace CommServeStandIn
{
    /// <summary>The stand-in's state, in message form so that its items can be copied into replies.</summary>
    public class Estate
    {
        public List<AppMsg.SessionInfo> sessions;
        public List<CvEntitiesMsg.ClientEntity> clients;
        public List<AppMsg.VMStatusInfo> vms;
        public List<AppMsg.SubClientInfo> vmGroups;
        public List<IdaMsg.VMAllocationPolicy> policies;
        public List<IdaMsg.VMTemplate> templates;
        public List<IdaMsg.VMProvLab> labs;
        public List<JobManagerMsg.JobInfo> jobs;
        public List<ApiMsg.VCDContent> vcdContent;
        public AppMsg.SetImpersonationCredentialsReq impersonation;

        public List<AppMsg.VSPseudoClient> hypervisors;
        public List<AccessNode> accessNodes;
        public List<ClientGroup> clientGroups;
        public List<ApiMsg.VirtualApp> drGroups;
        public List<IdaMsg.HedvigDatastore> datastores;
        public List<string> plans;

        // Loaded into the CommServe database at start, where the web server's contexts read them.
        public List<CvEntitiesMsg.SubClientEntity> subclients;
        public List<AppMsg.VSAReplicationInfo> vsaPairs;
        public List<AppMsg.LiveSyncReplicationInfo> liveSyncPairs;
        public List<BlockReplicationMsg.BlockReplicationInfo> blrPairs;
        public List<ApiMsg.ReplicationGroup> replicationGroups;
        public List<ApiMsg.ArrayReplicationEntity> arrayEntities;

        public List<BlockReplicationMsg.BLRBootInfo> blrBoots;
        public List<BlockReplicationMsg.VmScaleInfo> vmScales;
        public List<BlockReplicationMsg.ReplicationStatistics> statistics;
        public List<CvEntitiesMsg.ClientEntity> blrClients;
        public List<EVGuiMsg.RPStore> rpStores;
    }

    public partial class CommServe
    {
        public readonly Estate estate;
        public WebApplication App { get; private set; }

        private readonly string connectionString;
        private readonly Dictionary<string, Func<string, object>> kinds = new Dictionary<string, Func<string, object>>();

        /// <summary>
        /// Arguments: the port to listen on (8400), the CommServe database file (commserve.db) and
        /// the estate file (estate.xml beside the program).
        /// </summary>
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8400";
            string databaseFile = args.Length > 1 ? args[1] : "commserve.db";
            string estateFile = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "estate.xml");
            Start("http://127.0.0.1:" + port, estateFile, databaseFile).App.WaitForShutdown();
        }

        public static CommServe Start(string url, string estateFile, string databaseFile)
        {
            var commServe = new CommServe(estateFile, databaseFile);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            commServe.App = builder.Build();
            commServe.App.MapPost("/", async context =>
            {
                string xml = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Response.ContentType = "application/xml";
                await context.Response.WriteAsync(commServe.Answer(xml));
            });
            commServe.App.Start();
            return commServe;
        }

        public CommServe(string estateFile, string databaseFile)
        {
            connectionString = "Data Source=" + databaseFile;
            estate = (Estate)XMLDecoder.ReadXml(File.ReadAllText(estateFile), new Estate());
            foreach (var field in typeof(Estate).GetFields())
            {
                if (field.GetValue(estate) == null && typeof(IList).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(estate, Activator.CreateInstance(field.FieldType));
                }
            }
            LoadDatabase();
            RegisterProvisioning();
            RegisterReplication();
            RegisterVirtualization();
        }

        private void On<T>(Func<T, object> answer) where T : new()
        {
            kinds[XMLDecoder.RootName(typeof(T))] = xml => answer((T)XMLDecoder.ReadXml(xml, new T()));
        }

        /// <summary>Answers one request message with its reply message.</summary>
        public string Answer(string xml)
        {
            string kind = XMLDecoder.Parse(xml).Name.LocalName;
            object reply;
            lock (estate)
            {
                reply = kinds.TryGetValue(kind, out var answer) ? answer(xml) : Error<ApiMsg.GenericResp>("Unsupported request " + kind);
            }
            return XMLDecoder.WriteXml(reply);
        }

        private static T Error<T>(string message, int code = 2) where T : ProcessingInfoBase, new()
        {
            return new T { errorCode = code, errorMessage = message };
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool Matches(string filter, string value) => string.IsNullOrEmpty(filter) || Same(filter, value);

        private static int NextId(IEnumerable<int> ids) => ids.DefaultIfEmpty(0).Max() + 1;

        /// <summary>Records a job for the operation on the entity and gives its id; a backup's copy is pending.</summary>
        private int StartJob(string operation, string entityName, int userId, string entityType = null, object entityId = null, string backupLevel = null)
        {
            var job = new JobManagerMsg.JobInfo
            {
                jobId = NextId(estate.jobs.Select(j => j.jobId)), operation = operation, entityName = entityName, userId = userId, status = "Running",
                entityType = entityType, entityId = entityId?.ToString(), backupLevel = backupLevel, startTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                backupCopyStatus = operation == "backup" ? "Pending" : null
            };
            estate.jobs.Add(job);
            return job.jobId;
        }

        private static TMMsgMsg.JobResp Jobs(params int[] jobIds) => new TMMsgMsg.JobResp { jobIds = jobIds.ToList() };

        private static bool Visible(AppMsg.VMStatusInfo vm, int userId) => userId == 0 || (vm.userIds?.Contains(userId) ?? false);

        /// <summary>The VM named by guid, else by name, that the user may see.</summary>
        private AppMsg.VMStatusInfo FindVm(string guid, string name, int userId)
        {
            return estate.vms.Find(vm => (guid != null ? Same(vm.strGUID, guid) : Same(vm.vmName, name)) && Visible(vm, userId));
        }
    }
}
