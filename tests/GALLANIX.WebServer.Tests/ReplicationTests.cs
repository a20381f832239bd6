/*
 * Drives the replication endpoints of the web server over HTTP through the ServerFixture shared by
 * the "server" collection, so every test here and in the other classes of that collection reads
 * and changes one CommServe estate and one database file. Tests call server.Ok when they expect
 * success; it fails the test on any status but 200 and returns the parsed body. They call
 * server.Send when they check an error status or body themselves. Most tests write through one
 * route and then read through another, so a change that is not stored, or is stored where the
 * other route does not look, shows up as a failed read-back.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GALLANIX.WebServer.Tests
{
    /// <summary>
    /// Joining the "server" collection is what hands the shared ServerFixture to the constructor,
    /// and xUnit runs the classes of one collection one after another, never in parallel.
    /// </summary>
    [Collection("server")]
    public class ReplicationTests
    {
        private readonly ServerFixture server;

        public ReplicationTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Select is deferred, so each path is read only when an assertion enumerates the result;
        /// items are JSON objects and the path selects one integer field of each.
        /// </summary>
        private static IEnumerable<int> Ids(JToken list, string path) => list.Select(item => (int)item.SelectToken(path));

        /// <summary>
        /// Filters the continuous monitor to one pair and returns its first siteInfo row, which the
        /// tests use to read back lagTime, status and blrRecoveryOpts after a write.
        /// </summary>
        private async Task<JToken> BlrPair(int pairId) => (await server.Ok(HttpMethod.Get, "Replications/Monitors/continuous?replicationPairId=" + pairId))["siteInfo"][0];

        /// <summary>
        /// Creates a replication group of its own from client 6 (fs01) to client 7 (fs02) with two
        /// volumes and returns the first id in the response's pairIds, so a test can suspend or
        /// delete a pair without touching the seeded ones.
        /// </summary>
        private async Task<int> NewContinuousGroup(string name)
        {
            JToken created = await server.Ok(HttpMethod.Post, "Replications/Groups", new
            {
                replicationGroupName = name, appGroupId = 31, volumes = new[] { "/a", "/b" },
                source = new { clientId = 6, clientName = "fs01" }, destination = new { clientId = 7, clientName = "fs02" }
            });
            return (int)created["pairIds"][0];
        }

        [Fact]
        public async Task StreamingAndContinuousMonitors()
        {
            // The unfiltered streaming list holds 101 among other rows, while filtering by
            // applicationId 33 leaves exactly one row, 201; Assert.Equal on an array compares the
            // whole sequence, so any extra row also fails.
            Assert.Contains(101, Ids((await server.Ok(HttpMethod.Get, "Replications/Monitors/streaming"))["siteInfo"], "replicationId"));
            Assert.Equal(new[] { 201 }, Ids((await server.Ok(HttpMethod.Get, "Replications/Monitors/streaming?applicationId=33"))["siteInfo"], "replicationId"));
            // The subclient's application (135, file system) replaces the default 106.
            Assert.Equal(new[] { 202 }, Ids((await server.Ok(HttpMethod.Get, "Replications/Monitors/streaming?subclientId=22"))["siteInfo"], "replicationId"));
            // Continuous rows carry their key in "id", not in "replicationId" as streaming rows
            // do.
            Assert.Contains(301, Ids((await server.Ok(HttpMethod.Get, "Replications/Monitors/continuous"))["siteInfo"], "id"));
            (HttpStatusCode status, JToken body) = await server.Send(HttpMethod.Get, "Replications/Monitors/periodic");
            // A monitor type the server does not serve gives 404 with errorCode -1 in the body.
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal(-1, (int)body["errorCode"]);
        }

        [Fact]
        public async Task V2MonitorsMergeVmRowsIntoLiveSync()
        {
            JToken rows = (await server.Ok(HttpMethod.Get, "V2/Replications/Monitors/streaming"))["siteInfo"];
            // The V2 streaming list still holds the SQL row 201 next to the merged VM rows.
            Assert.Contains(201, Ids(rows, "replicationId"));
            // Row 101 is a VM row; its source subclient, destination client name and job list come
            // from the merge.
            JToken vmRow = rows.First(r => (int)r["replicationId"] == 101);
            Assert.Equal(11, (int)vmRow["source"]["subclientId"]);
            Assert.Equal("vcenter02", (string)vmRow["destination"]["clientName"]);
            // Counts the associated jobs whose failureReason is non-empty; two of row 101's jobs
            // have one.
            Assert.Equal(2, vmRow["associatedJobs"].Count(j => !string.IsNullOrEmpty((string)j["failureReason"])));
            // Filtering by applicationId 106 leaves out 201, which the unfiltered V2 list has.
            Assert.DoesNotContain(201, Ids((await server.Ok(HttpMethod.Get, "V2/Replications/Monitors/streaming?applicationId=106"))["siteInfo"], "replicationId"));
            Assert.NotEmpty((await server.Ok(HttpMethod.Get, "V2/Replications/Monitors/continuous"))["siteInfo"]);
        }

        [Fact]
        public async Task UnifiedMonitorByGroup()
        {
            // Group 1 yields only StreamingReplication rows; pair 101's statusDescription numbers
            // each reason ("1. ", "2. ") and joins them with a newline.
            JToken vmRows = (await server.Ok(HttpMethod.Get, "Replications/Monitor?replicationGroupId=1"))["repMonitorDetails"];
            Assert.All(vmRows, r => Assert.Equal("StreamingReplication", (string)r["type"]));
            Assert.Equal("1. Snapshot failed\n2. Datastore full", (string)vmRows.First(r => (int)r["replicationPairId"] == 101)["statusDescription"]);

            // Group 3 yields only BlockReplication rows, and pair 301 has a single numbered
            // reason.
            JToken blockRows = (await server.Ok(HttpMethod.Get, "Replications/Monitor?replicationGroupId=3"))["repMonitorDetails"];
            Assert.All(blockRows, r => Assert.Equal("BlockReplication", (string)r["type"]));
            Assert.Equal("1. Replication lag above threshold", (string)blockRows.First(r => (int)r["replicationPairId"] == 301)["statusDescription"]);

            // Without a group filter the rows span every one of these six types; each must appear
            // at least once.
            JToken all = (await server.Ok(HttpMethod.Get, "Replications/Monitor"))["repMonitorDetails"];
            var types = all.Select(r => (string)r["type"]).ToList();
            foreach (string type in new[] { "SQLReplication", "FSReplication", "Exchange_DBReplication", "OracleReplication", "StreamingReplication", "BlockReplication" })
            {
                Assert.Contains(type, types);
            }
            // Item1 of the Send tuple is the status; an unknown group gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Get, "Replications/Monitor?replicationGroupId=999")).Item1);
        }

        [Fact]
        public async Task ReplicationGroupIsCreatedChangedAndDeleted()
        {
            // The group is created under the Vsa/ReplicationGroup route and looked up in the
            // ReplicationGroups list, so both routes must share one store; its id is taken from
            // the first group in the response.
            JToken created = await server.Ok(HttpMethod.Post, "Vsa/ReplicationGroup", new { replicationGroupName = "test-rg", appGroupId = 11, destinationClientId = 5 });
            int id = (int)created["replicationGroups"][0]["replicationGroupId"];
            Assert.Contains(id, Ids((await server.Ok(HttpMethod.Get, "ReplicationGroups"))["replicationGroups"], "replicationGroupId"));

            // POST on the id path renames the group; the later read checks that disabling it
            // afterwards keeps the new name.
            await server.Ok(HttpMethod.Post, "Vsa/ReplicationGroup/" + id, new { replicationGroupName = "test-rg-renamed" });
            await server.Ok(HttpMethod.Put, $"Vsa/ReplicationGroup/{id}/Action/Disable");
            JToken group = (await server.Ok(HttpMethod.Get, "Vsa/ReplicationGroup/" + id))["replicationGroups"][0];
            Assert.Equal("test-rg-renamed", (string)group["replicationGroupName"]);
            Assert.False((bool)group["enabled"]);
            await server.Ok(HttpMethod.Put, $"Vsa/ReplicationGroup/{id}/Action/Enable");
            Assert.True((bool)(await server.Ok(HttpMethod.Get, "Vsa/ReplicationGroup/" + id))["replicationGroups"][0]["enabled"]);

            // Deletion goes through the ReplicationGroups route, and the list no longer holds the
            // id.
            await server.Ok(HttpMethod.Delete, "ReplicationGroups/" + id);
            Assert.DoesNotContain(id, Ids((await server.Ok(HttpMethod.Get, "ReplicationGroups"))["replicationGroups"], "replicationGroupId"));
        }

        [Fact]
        public async Task GroupActionsStartTheGroupsJobs()
        {
            // PUT actions may carry a query string; the job check below uses
            // action.StartsWith(operation), so "PlannedFailover?recoveryPointTime=1796000000"
            // matches a job whose operation is "PlannedFailover", and "TestBootVM" matches
            // "TestBoot".
            string[] puts = { "PlannedFailover?recoveryPointTime=1796000000", "UnplannedFailover", "TestBootVM", "UndoFailover", "Failback" };
            string[] posts = { "PlannedFailover", "UnplannedFailover", "TestBoot", "Failback" };
            foreach (string action in puts)
            {
                // Each PUT returns the ids of the jobs it started; the first must appear among
                // server.CommServe.estate.jobs against entity vm-rg-2, the name of group 2.
                int jobId = (int)(await server.Ok(HttpMethod.Put, "Vsa/ReplicationGroup/2/Action/" + action))["jobIds"][0];
                Assert.Contains(server.CommServe.estate.jobs, j => j.jobId == jobId && j.entityName == "vm-rg-2" && action.StartsWith(j.operation));
            }
            foreach (string action in posts)
            {
                // The POST routes on ReplicationGroups start exactly one job per action.
                JToken resp = await server.Ok(HttpMethod.Post, "ReplicationGroups/2/Action/" + action);
                Assert.Single(resp["jobIds"]);
            }
            // Both loops end with Failback, and the group's state reads "Failback" afterwards.
            Assert.Equal("Failback", (string)(await server.Ok(HttpMethod.Get, "Vsa/ReplicationGroup/2"))["replicationGroups"][0]["state"]);
            // An unknown group still answers 200, since Ok passes, but with a non-zero errorCode
            // in the body.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Put, "Vsa/ReplicationGroup/999/Action/Failback"))["errorCode"]);
        }

        [Fact]
        public async Task MonitorUpdatesShowInTheNextRead()
        {
            // A streaming update names its row by replicationId inside siteInfo; the next read
            // filtered by replicationPairId 102 returns the new RPOSecs of 1800.
            await server.Ok(HttpMethod.Put, "Replications/Monitors/streaming", new { siteInfo = new { replicationId = 102, RPOSecs = 1800 } });
            JToken row = (await server.Ok(HttpMethod.Get, "Replications/Monitors/streaming?replicationPairId=102"))["siteInfo"][0];
            Assert.Equal(1800, (int)row["RPOSecs"]);
            // An update to an unknown replicationId gives 500, unlike the 404 for an unknown
            // monitor type.
            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Send(HttpMethod.Put, "Replications/Monitors/streaming", new { siteInfo = new { replicationId = 999, RPOSecs = 1 } })).Item1);

            // Continuous updates name the row by "id" and set lagTime; BlrPair reads back 45.
            await server.Ok(HttpMethod.Put, "Replications/Monitors/continuous", new { siteInfo = new { id = 301, lagTime = 45 } });
            Assert.Equal(45, (int)(await BlrPair(301))["lagTime"]);
            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Send(HttpMethod.Put, "Replications/Monitors/continuous", new { siteInfo = new { id = 999, lagTime = 1 } })).Item1);

            // Recovery options are keyed by pairId and land in blrRecoveryOpts of pair 301.
            await server.Ok(HttpMethod.Put, "Replications/Monitors/Continuous/RecoveryOptions", new { pairId = 301, blrRecoveryOpts = new { powerOff = false, tridentMount = true } });
            Assert.True((bool)(await BlrPair(301))["blrRecoveryOpts"]["tridentMount"]);
        }

        [Fact]
        public async Task OverrideRecoveryOptionsTakeXmlOrJson()
        {
            (HttpStatusCode status, _) = await server.Send(HttpMethod.Put, "Replications/Pairs/Override/RecoveryOptions",
                "<TMMsg_UpdateReplicationOverrideOptionsReq pairId=\"301\"><recoveryOptions powerOff=\"true\" tridentMount=\"false\" /></TMMsg_UpdateReplicationOverrideOptionsReq>", contentType: "application/xml");
            // The XML form carries pairId and the options as attributes and is sent as
            // application/xml; it sets powerOff to true.
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)(await BlrPair(301))["blrRecoveryOpts"]["powerOff"]);

            string json = "{\"TMMsg_UpdateReplicationOverrideOptionsReq\":{\"pairId\":301,\"recoveryOptions\":{\"powerOff\":false,\"tridentMount\":false}}}";
            (status, _) = await server.Send(HttpMethod.Put, "Replications/Pairs/301/Override/RecoveryOptions", json);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.False((bool)(await BlrPair(301))["blrRecoveryOpts"]["powerOff"]);
        }

        [Fact]
        public async Task RawMonitorUpdatesOnOtherTypesAreNotFound()
        {
            (HttpStatusCode status, JToken body) = await server.Send(HttpMethod.Put, "Replications/Monitors/direct", "{\"App_SetVSAReplicationReq\":{\"siteInfo\":{\"replicationId\":101}}}");
            // A raw update on the "direct" type gives 404 with errorCode 2, not the -1 seen for an
            // unknown type on GET.
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal(2, (int)body["errorCode"]);
            // The RecoveryOptions route for "direct" also gives 404, whatever the XML body holds.
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Put, "Replications/Monitors/direct/RecoveryOptions", "<x/>", contentType: "application/xml")).Item1);
        }

        [Fact]
        public async Task DeletedPairsAreGone()
        {
            // The pair comes from a new group, so deleting it removes no pair another test reads.
            int pairId = await NewContinuousGroup("delete-test");
            await server.Ok(HttpMethod.Delete, "Replications/Monitors/continuous/" + pairId);
            // After deletion the response may lack siteInfo altogether; the JObject indexer then
            // yields null, and the empty JArray lets Assert.Empty pass in that case too.
            Assert.Empty((await server.Ok(HttpMethod.Get, "Replications/Monitors/continuous?replicationPairId=" + pairId))["siteInfo"] ?? new JArray());

            // A delete through the "direct" route removes 103 from the streaming list, even though
            // direct updates give 404.
            await server.Ok(HttpMethod.Delete, "Replications/Monitors/direct/103");
            Assert.DoesNotContain(103, Ids((await server.Ok(HttpMethod.Get, "Replications/Monitors/streaming"))["siteInfo"], "replicationId"));
            await server.Ok(HttpMethod.Delete, "Replications/Monitors/streaming/204");
            // Deleting 204 a second time gives 500, while any delete on the "periodic" type gives
            // 404.
            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Send(HttpMethod.Delete, "Replications/Monitors/streaming/204")).Item1);
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Delete, "Replications/Monitors/periodic/1")).Item1);
        }

        [Fact]
        public async Task MonitorOperations()
        {
            int pairId = await NewContinuousGroup("operation-test");
            // BLR_SUSPEND on the new pair starts exactly one job, and the pair's status reads back
            // as 2.
            Assert.Single((await server.Ok(HttpMethod.Put, "Replications/Monitors/continuous/Operation", new { pairId, opType = "BLR_SUSPEND" }))["jobIds"]);
            Assert.Equal(2, (int)(await BlrPair(pairId))["status"]);

            // The reverse operation on 102 changes its sourceName to "db01_DR".
            await server.Ok(HttpMethod.Put, "Replications/Monitors/streaming/Operation", new { operationType = "DrReverseOperationReplication", replicationIds = new[] { 102 } });
            Assert.Equal("db01_DR", (string)(await server.Ok(HttpMethod.Get, "Replications/Monitors/streaming?replicationPairId=102"))["siteInfo"][0]["sourceName"]);
            (HttpStatusCode status, JToken body) = await server.Send(HttpMethod.Put, "Replications/Monitors/streaming/Operation", new { operationType = "dr_failover" });
            // "dr_failover" without replicationIds gives 404 with errorCode 2.
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal(2, (int)body["errorCode"]);
        }

        [Fact]
        public async Task SqlDatabaseIsBroughtOnline()
        {
            // Bringing monitor 201 online starts one job, and the first row for applicationId 33
            // then shows failoverStatus "Online".
            Assert.Single((await server.Ok(HttpMethod.Post, "Replications/Monitors/201/sql?action=online"))["jobIds"]);
            Assert.Equal("Online", (string)(await server.Ok(HttpMethod.Get, "Replications/Monitors/streaming?applicationId=33"))["siteInfo"][0]["failoverStatus"]);
            // An unknown monitor id and the "offline" action both give 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, "Replications/Monitors/999/sql?action=online")).Item1);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, "Replications/Monitors/201/sql?action=offline")).Item1);
        }

        [Fact]
        public async Task BootInfoAndVmScale()
        {
            // Adds a boot record for pair 302; with latest=true the query returns exactly one
            // record, the one just added.
            await server.Ok(HttpMethod.Put, "Replications/Monitors/Continuous/Boot", new { bootInfo = new { pairId = 302, bootType = 3, bootTime = 1797000000, vmName = "boot-test" } });
            JToken latest = (await server.Ok(HttpMethod.Get, "Replications/Monitors/Continuous/Boot?bootType=3&replicationPairId=302&latest=true"))["bootInfo"];
            Assert.Equal("boot-test", (string)Assert.Single(latest)["vmName"]);
            // Pair 301 has two records of bootType 1; a query without parameters gives 400.
            Assert.Equal(2, (await server.Ok(HttpMethod.Get, "Replications/Monitors/Continuous/Boot?bootType=1&replicationPairId=301"))["bootInfo"].Count());
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Get, "Replications/Monitors/Continuous/Boot")).Item1);

            // VmScale is looked up by subclient, VM uuid and destination proxy client, and the
            // first entry reports 8 CPUs.
            JToken scale = await server.Ok(HttpMethod.Get, "Replications/Monitors/Continuous/VmScale?subclientId=11&vmUuid=50a1c3d2-0002-4e6f-8a9b-0c1d2e3f4a02&destProxyClientId=5");
            Assert.Equal(8, (int)scale["vmScale"][0]["cpuCount"]);
        }

        [Fact]
        public async Task StoresGroupsAndArrayEntities()
        {
            // CREATE answers with the list of stores, which includes the new one.
            JToken stores = (await server.Ok(HttpMethod.Post, "Replications/RPStore", new { operation = "CREATE", store = new { storeName = "rp-test", clientId = 7 } }))["stores"];
            Assert.Contains(stores, s => (string)s["storeName"] == "rp-test");

            // The group is created with appGroupId 31 yet listed under applicationId 29 with type
            // OtherReplication; no group of another applicationId is returned.
            await NewContinuousGroup("blr-test");
            JToken groups = (await server.Ok(HttpMethod.Get, "Replications/Groups?applicationId=29"))["replicationGroups"];
            Assert.Contains(groups, g => (string)g["replicationGroupName"] == "blr-test" && (string)g["type"] == "OtherReplication");
            Assert.DoesNotContain(groups, g => (int)g["applicationId"] != 29);

            // copyId 3 selects entity 2 alone.
            Assert.Equal(new[] { 2 }, Ids((await server.Ok(HttpMethod.Get, "Replications/ArrayEntities?copyId=3"))["entities"], "id"));
        }

        [Fact]
        public async Task StatisticsAndFileSystemClients()
        {
            // Routes with a leading slash resolve like the others; pair 301's statistics report 85
            // MBps throughput.
            Assert.Equal(85, (int)(await server.Ok(HttpMethod.Get, "/Replications/Statistics/301"))["statistics"][0]["throughputMBps"]);
            // The file system clients are 6 and 7, in that order, the same clients
            // NewContinuousGroup replicates between.
            Assert.Equal(new[] { 6, 7 }, Ids((await server.Ok(HttpMethod.Get, "/Replications/FileSystem/Clients"))["clients"], "clientId"));
        }
    }
}
