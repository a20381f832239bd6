/*
 * Integration tests that drive the server's virtualization endpoints over HTTP and check the JSON
 * replies and the jobs that the fixture's CommServe estate records. Every request goes through the
 * shared ServerFixture. Ok is used where a reply body is wanted, and Send where the status code
 * itself is under test. Some tests create hypervisors, DR groups or replication groups on the
 * shared server and delete them again before they end. The Collection attribute puts this class in
 * the xUnit "server" collection: its tests do not run in parallel with others in that collection,
 * and the constructor receives the collection's fixture.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GALLANIX.WebServer.Tests
{
    [Collection("server")]
    public class VirtualizationTests
    {
        /// <summary>
        /// The GUID of the VM that the listings name web01. Both the guid filter and the replicate
        /// job's entityName resolve it to that name.
        /// </summary>
        private const string Web01 = "50a1c3d2-0001-4e6f-8a9b-0c1d2e3f4a01";
        /// <summary>
        /// Injected by xUnit through the constructor and shared across the collection, so state
        /// that one test changes is seen by later tests.
        /// </summary>
        private readonly ServerFixture server;

        public VirtualizationTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Sends a GET with the admin token and no body. Each header tuple is a name and a value,
        /// for example ("pagingInfo", "0,2").
        /// </summary>
        private Task<JToken> Get(string url, params (string, string)[] headers) => server.Ok(HttpMethod.Get, url, null, ServerFixture.Admin, headers);

        /// <summary>
        /// Projects each item of a JSON array to the string at a path, keeping array order.
        /// Assert.Equal against an array therefore checks both membership and order. A missing path
        /// yields null.
        /// </summary>
        private static IEnumerable<string> Names(JToken list, string path) => list.Select(item => (string)item.SelectToken(path));

        /// <summary>The job that the reply started, as the stand-in recorded it.</summary>
        private (string operation, string entityName, string entityType, string entityId, string backupCopyStatus) Job(JToken resp)
        {
            // Reads only the first id in the reply's jobIds and finds the one recorded job with
            // that id. Single throws if none or several match, which fails the test.
            var job = server.CommServe.estate.jobs.Single(j => j.jobId == (int)resp["jobIds"][0]);
            return (job.operation, job.entityName, job.entityType, job.entityId, job.backupCopyStatus);
        }

        [Fact]
        public async Task DROperationsStartJobsOnTheVM()
        {
            // Test failover takes an empty body, while failover also works with no body at all.
            Assert.Equal("dr_test_failover", Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/testfailover", new { })).operation);
            // With no failoverType, failover records the same operation as an explicit powerOn on
            // the next line.
            Assert.Equal("dr_failover", Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/failover")).operation);
            Assert.Equal("dr_failover", Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/failover", new { failoverType = "powerOn" })).operation);
            Assert.Equal("dr_cross_hypervisor_failover", Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/failover", new { failoverType = "cross_hypervisor_failover" })).operation);
            // An unknown failoverType is rejected with a 400. Send is used here so the status can
            // be checked rather than a body read.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/failover", new { failoverType = "sideways" })).Item1);
            Assert.Equal("dr_failback", Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/failback")).operation);
            // testboot maps to the deep replication operation, not to a boot-specific one.
            Assert.Equal("dr_deep_replication", Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/testboot")).operation);
            var replicate = Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/replicate"));
            Assert.Equal(("dr_replication", "web01"), (replicate.operation, replicate.entityName));
        }

        [Fact]
        public async Task ReplicationGroupOperations()
        {
            // Creates the group through the older Vsa path and takes its id from the first
            // returned entry. The /v2 calls below then act on that id.
            int id = (int)(await server.Ok(HttpMethod.Post, "Vsa/ReplicationGroup", new { replicationGroupName = "v2-rg", appGroupId = 12 }))["replicationGroups"][0]["replicationGroupId"];
            await server.Ok(HttpMethod.Post, $"/v2/vsa/replicationgroup/{id}/disable");
            // Each toggle is confirmed by re-reading the group, because the disable and enable
            // replies are not inspected.
            Assert.False((bool)(await server.Ok(HttpMethod.Get, "Vsa/ReplicationGroup/" + id))["replicationGroups"][0]["enabled"]);
            await server.Ok(HttpMethod.Post, $"/v2/vsa/replicationgroup/{id}/enable");
            Assert.True((bool)(await server.Ok(HttpMethod.Get, "Vsa/ReplicationGroup/" + id))["replicationGroups"][0]["enabled"]);
            Assert.Equal("v2-rg", Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/replicationgroup/{id}/replicate")).entityName);
            // Deleting the group is also the cleanup for this test.
            await server.Ok(HttpMethod.Delete, $"/v2/vsa/replicationgroup/{id}/delete");
            // A lookup of the deleted id still comes back through Ok. The absence is reported as a
            // nonzero errorCode in the body.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Get, "Vsa/ReplicationGroup/" + id))["errorCode"]);
        }

        [Fact]
        public async Task VMGroupBackupAndRecovery()
        {
            var backup = Job(await server.Ok(HttpMethod.Post, "/v2/vsa/vmgroup/12/backup"));
            // entityId is recorded as the string "12", and a fresh backup starts with copy status
            // Pending.
            Assert.Equal(("backup", "vmGroup", "12", "Pending"), (backup.operation, backup.entityType, backup.entityId, backup.backupCopyStatus));
            // The path has no leading slash and is still routed. With inPlaceRestore false and a
            // destination client, the job is an out-of-place full restore.
            var restore = Job(await server.Ok(HttpMethod.Post, "v2/vsa/vmgroup/12/recover", new { inPlaceRestore = false, destinationClientId = 5 }));
            Assert.Equal(("fullRestoreOutOfPlace", "hyperv-group"), (restore.operation, restore.entityName));
            // An unknown destination client fails in the body's errorCode, not in the HTTP status.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Post, "v2/vsa/vmgroup/12/recover", new { destinationClientId = 99 }))["errorCode"]);
        }

        [Fact]
        public async Task BackupCopyStatusByJobGroupHypervisorAndVM()
        {
            Assert.Equal("NotCopied", (string)(await server.Ok(HttpMethod.Get, "/v2/vsa/job/1002/backupcopystatus"))["jobs"][0]["backupCopyStatus"]);
            Assert.Contains(1001, (await server.Ok(HttpMethod.Get, "/v2/vsa/vmgroup/11/backupcopystatus"))["jobs"].Select(j => (int)j["jobId"]));
            // Hypervisor scope includes job 1002 but excludes 1001, so jobs are filtered by the
            // hypervisor they belong to.
            JToken hypervisor = (await server.Ok(HttpMethod.Get, "/v2/vsa/hypervisor/2/backupcopystatus"))["jobs"];
            Assert.Contains(1002, hypervisor.Select(j => (int)j["jobId"]));
            Assert.DoesNotContain(1001, hypervisor.Select(j => (int)j["jobId"]));
            // The VM scope returns both 1001 and 1003, so a VM's list spans more than one job.
            var vmJobs = (await server.Ok(HttpMethod.Get, "/v2/vsa/vm/51/backupcopystatus"))["jobs"].Select(j => (int)j["jobId"]).ToList();
            Assert.Contains(1001, vmJobs);
            Assert.Contains(1003, vmJobs);
        }

        [Fact]
        public async Task VMInformationByEveryPath()
        {
            Assert.Equal(new[] { "app01" }, Names((await server.Ok(HttpMethod.Get, "VM?pseudoClientId=2"))["vmStatusInfoList"], "vmName"));
            Assert.Equal(new[] { "web01" }, Names((await server.Ok(HttpMethod.Get, "VM?guid=" + Web01))["vmStatusInfoList"], "vmName"));
            // statusAny with allProperties includes the deleted VM old01.
            Assert.Equal(new[] { "web01", "db01", "old01" }, Names((await server.Ok(HttpMethod.Get, "VM?pseudoClientId=1&propertyLevel=allProperties&status=statusAny"))["vmStatusInfoList"], "vmName"));
            // includeDeleted=false drops old01 from that same listing.
            Assert.Equal(new[] { "web01", "db01" }, Names((await server.Ok(HttpMethod.Get, "VM?pseudoClientId=1&propertyLevel=allProperties&status=statusAny&includeDeleted=false"))["vmStatusInfoList"], "vmName"));
            // The entityCacheFilter header narrows the list by VM name.
            Assert.Equal(new[] { "db01" }, Names((await Get("VM?foruser=true", ("entityCacheFilter", "vmName=db01")))["vmStatusInfoList"], "vmName"));
            // An unknown pseudo client combined with allProperties gives a 500, not an empty list.
            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Send(HttpMethod.Get, "VM?pseudoClientId=99&propertyLevel=allProperties")).Item1);
        }

        [Fact]
        public async Task VMListIsSortedAndPagedAsTheHeadersAsk()
        {
            // pagingInfo is "page,pageSize" and sortingInfo is "direction:column", where column 1
            // is the name. Sorted descending, the five VMs are web01, old01, ntx01, db01, app01.
            // Page 0 of size 2 gives the first two.
            Assert.Equal(new[] { "web01", "old01" }, Names((await Get("VM?foruser=true", ("pagingInfo", "0,2"), ("sortingInfo", "desc:1")))["vmStatusInfoList"], "vmName"));
            // Page 1 of size 2 skips two and takes positions 2 and 3, giving ntx01 and db01.
            Assert.Equal(new[] { "ntx01", "db01" }, Names((await Get("VM?foruser=true", ("pagingInfo", "1,2"), ("sortingInfo", "desc:1")))["vmStatusInfoList"], "vmName"));
            // Column 3 is the last backup time; a vmInfoColumnAny drops the order.
            Assert.Equal(new[] { "ntx01", "old01", "app01" }, Names((await Get("VM?foruser=true", ("pagingInfo", "0,3"), ("sortingInfo", "asc:3")))["vmStatusInfoList"], "vmName"));
            // With column 0 added, no paging header is given, so all five VMs come back.
            Assert.Equal(5, (await Get("VM?foruser=true", ("sortingInfo", "asc:1,0")))["vmStatusInfoList"].Count());
            // The tenant token limits the list to that tenant's VMs, and statusOn keeps only
            // running ones.
            Assert.Equal(new[] { "web01", "app01" }, Names((await server.Ok(HttpMethod.Get, "VM?foruser=true&status=statusOn", token: ServerFixture.Tenant))["vmStatusInfoList"], "vmName"));
            // fromTime and toTime bound the list to VMs whose times fall in that window.
            Assert.Equal(new[] { "db01" }, Names((await server.Ok(HttpMethod.Get, "VM?foruser=true&fromTime=2026-12-01T00:00:00Z&toTime=2026-12-31T00:00:00Z"))["vmStatusInfoList"], "vmName"));
        }

        [Fact]
        public async Task AccessNodeLists()
        {
            // filter picks the hypervisor type and platform picks the OS. Together they leave the
            // two Windows Hyper-V proxies.
            Assert.Equal(new[] { "proxy01", "proxy02" }, Names((await server.Ok(HttpMethod.Get, "VSAClientList?filter=vsHyperV&platform=ostype_Windows"))["clients"], "clientName"));
            // The number in the path is the tenant.
            Assert.Equal(new[] { "proxy02", "proxy03" }, Names((await server.Ok(HttpMethod.Get, "VSATenantClientList/2"))["clients"], "clientName"));
            // Vendor ids are comma-separated. The unknown id 99 adds no entry, so only the two
            // known vendors appear.
            JToken nodes = (await server.Ok(HttpMethod.Get, "AccessNodes?vendors=2,3,99"))["vsaClientList"];
            Assert.Equal(new[] { "vsHyperV", "vsNutanix" }, Names(nodes, "vendor"));
            // Without vendors, the list holds a single entry whose vendor is systemId.
            Assert.Equal("systemId", (string)(await server.Ok(HttpMethod.Get, "AccessNodes"))["vsaClientList"].Single()["vendor"]);
            JToken unix = await server.Ok(HttpMethod.Get, "VSAClientAndClientGroupList?platform=ostype_Unix");
            // The Unix platform filter also applies to client groups.
            Assert.Equal(new[] { "linux-proxies" }, Names(unix["clientGroups"], "clientGroupName"));
        }

        [Fact]
        public async Task PackageGroupsAndPlatformRules()
        {
            // A client qualifies with every package of any one group; empty groups are dropped.
            Assert.Equal(new[] { "proxy01", "proxy03" }, Names((await server.Ok(HttpMethod.Get, "VSAClientList?packages=2803,2804|2806||"))["clients"], "clientName"));
            // A single package with no separators is one group of one.
            Assert.Equal(new[] { "proxy01", "proxy02" }, Names((await server.Ok(HttpMethod.Get, "VSAClientAndClientGroupList?packages=2804"))["clients"], "clientName"));
            // Every group in "|,|" is empty, so all are dropped and no package filter remains; all
            // three clients come back.
            Assert.Equal(3, (await server.Ok(HttpMethod.Get, "VSAClientList?packages=|,|"))["clients"].Count());
            // No Hyper-V node on Unix: no clients, with or without the package filter.
            foreach (string url in new[] { "VSAClientList?filter=vsHyperV&platform=ostype_Unix", "VSAClientList?filter=vsHyperV&platform=ostype_Unix&packages=2804" })
            {
                Assert.Empty((await server.Ok(HttpMethod.Get, url))["clients"]);
            }
            (HttpStatusCode status, JToken body) = await server.Send(HttpMethod.Get, "VSAClientList?packages=2804,x1");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("Unable to parse x1", (string)body);
            // The Mac platform is rejected by all three listing endpoints.
            foreach (string url in new[] { "VSAClientList?platform=ostype_Mac", "AccessNodes?platform=ostype_Mac", "VSAClientAndClientGroupList?platform=ostype_Mac" })
            {
                Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Get, url)).Item1);
            }
        }

        [Fact]
        public async Task HypervisorIsCreatedChangedAndDeleted()
        {
            // The proxies are given both as a named client and as a client group.
            var vmware = new { clientName = "vc-test", vendor = "VMware", hostname = "vc-test.lab.local", username = "admin", password = "secret", clients = new[] { "proxy01" }, clientGroups = new[] { "linux-proxies" } };
            int id = (int)(await server.Ok(HttpMethod.Post, "v2/vsa/hypervisors", vmware))["entity"]["clientId"];
            Assert.Contains("vc-test", Names((await server.Ok(HttpMethod.Get, "/v2/vsa/hypervisors"))["client"], "clientName"));
            // The proxy list expands the client group. proxy01 comes directly and proxy03 through
            // linux-proxies.
            Assert.Equal(new[] { "proxy01", "proxy03" }, Names(await server.Ok(HttpMethod.Get, $"v2/vsa/hypervisors/{id}/proxies"), "clientName"));
            var hyperV = new { clientName = "hv-test", vendor = "HyperV", hostname = "hv-test.lab.local", username = "admin", password = "secret", clientGroups = new[] { "windows-proxies" } };
            int hyperVId = (int)(await server.Ok(HttpMethod.Post, "v2/vsa/hypervisors", hyperV))["entity"]["clientId"];

            // A VMware hypervisor without hostname and credentials is rejected.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, "v2/vsa/hypervisors", new { clientName = "x", vendor = "VMware" })).Item1);
            // An unknown vendor is rejected even when every other field is present.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, "v2/vsa/hypervisors", new { clientName = "x", vendor = "Xen", hostname = "h", username = "u", password = "p", clients = new[] { "proxy01" } })).Item1);

            // The update is addressed by clientName. The new clients list replaces the proxies
            // rather than adding to them, so proxy02 is listed first afterwards.
            await server.Ok(HttpMethod.Put, "v2/vsa/hypervisors?clientName=vc-test", new { hostname = "vc-moved.lab.local", clients = new[] { "proxy02" } });
            JToken changed = (await server.Ok(HttpMethod.Get, "/v2/vsa/hypervisors"))["client"].Single(h => (string)h["clientName"] == "vc-test");
            Assert.Equal(("vc-moved.lab.local", "proxy02"), ((string)changed["hostName"], (string)changed["proxies"][0]["clientName"]));
            // The listing does not return the password in the form it was sent.
            Assert.NotEqual("secret", (string)changed["password"]);

            await server.Ok(HttpMethod.Delete, "v2/vsa/hypervisors?clientName=vc-test");
            // Hypervisors can be deleted by clientId as well as by clientName.
            await server.Ok(HttpMethod.Delete, "v2/vsa/hypervisors?clientId=" + hyperVId);
            var left = Names((await server.Ok(HttpMethod.Get, "/v2/vsa/hypervisors"))["client"], "clientName").ToList();
            Assert.DoesNotContain("vc-test", left);
            Assert.DoesNotContain("hv-test", left);
            // A delete that names neither clientName nor clientId is a 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Delete, "v2/vsa/hypervisors")).Item1);
            // Deleting hypervisor 1 is refused through the body's errorCode. Later tests still
            // list it.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Delete, "v2/vsa/hypervisors?clientId=1"))["errorCode"]);
        }

        [Fact]
        public async Task HypervisorListsDetailsAndInventory()
        {
            // The companyId header filters the hypervisor list to that company.
            Assert.Equal(new[] { "hyperv01", "nutanix01" }, Names((await Get("/v2/vsa/hypervisors", ("companyId", "1")))["client"], "clientName"));
            Assert.Equal(new[] { "web01", "db01" }, Names((await server.Ok(HttpMethod.Get, "/v2/vsa/hypervisors/1"))["vmStatusInfoList"], "vmName"));
            // Without parameters, refresh lists the hypervisor's top-level entities.
            Assert.Equal(new[] { "esx01", "esx02" }, Names((await server.Ok(HttpMethod.Get, "/v2/vsa/hypervisors/1/refresh"))["entities"], "name"));
            JToken esx01 = (await server.Ok(HttpMethod.Get, "/v2/vsa/hypervisors/1/refresh?entityName=esx01&includeVMs=true"))["entities"];
            // Naming an entity lists its children: datastore, network and, because includeVMs is
            // true, its VMs.
            Assert.Equal(new[] { "ds01", "VM Network", "web01", "db01" }, Names(esx01, "name"));
            // An unknown hypervisor id gives a 404 here, unlike the errorCode and 500 replies
            // elsewhere.
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Get, "/v2/vsa/hypervisors/99")).Item1);
        }

        [Fact]
        public async Task DRGroupsAreManaged()
        {
            // The plain list leaves vmGuids null. The single-group read on the next lines fills
            // it.
            Assert.Equal(JTokenType.Null, (await server.Ok(HttpMethod.Get, "DRGroups"))["drGroups"][0]["vmGuids"].Type);
            // advanced=true with an operationType keeps only groups of that type.
            Assert.Equal(new[] { "dr-app" }, Names((await server.Ok(HttpMethod.Get, "DRGroups?advanced=true&operationType=eb_TestFailover"))["drGroups"], "name"));
            Assert.Equal(2, (await server.Ok(HttpMethod.Get, "DRGroups/1"))["drGroups"][0]["vmGuids"].Count());
            Assert.Equal(new[] { "web01", "db01" }, Names((await server.Ok(HttpMethod.Get, "DRGroups/ClientList?source=1&entityType=7&entityId=11"))["vmStatusInfoList"], "vmName"));
            Assert.Equal(1, (int)(await server.Ok(HttpMethod.Get, "DRGroups/JobStats?drGroupId=1&jobId=1004"))["completed"]);

            // Create and update both wrap the group in a vApp object. The new id is read from the
            // first returned group.
            JToken created = await server.Ok(HttpMethod.Post, "DRGroups", new { vApp = new { name = "dr-test", operationType = "eb_Failback", vmGuids = new[] { Web01 } } });
            int id = (int)created["drGroups"][0]["drGroupId"];
            await server.Ok(HttpMethod.Put, "DRGroups/" + id, new { vApp = new { name = "dr-test-renamed", operationType = "eb_Failback" } });
            Assert.Equal("dr-test-renamed", (string)(await server.Ok(HttpMethod.Get, "DRGroups/" + id))["drGroups"][0]["name"]);
            await server.Ok(HttpMethod.Delete, "DRGroups/" + id);
            // Listing after the delete confirms the id is gone and cleans up this test's group.
            Assert.DoesNotContain(id, (await server.Ok(HttpMethod.Get, "DRGroups"))["drGroups"].Select(g => (int)g["drGroupId"]));

            Assert.Equal("autoFailover", Job(await server.Ok(HttpMethod.Post, "/DRGroups/AutoFailover", new { drGroupId = 1, operation = "FAILOVER" })).operation);
            // AutoFailover on group 2 is refused in the body's errorCode rather than starting a
            // job.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Post, "/DRGroups/AutoFailover", new { drGroupId = 2, operation = "FAILOVER" }))["errorCode"]);
        }
    }
}
