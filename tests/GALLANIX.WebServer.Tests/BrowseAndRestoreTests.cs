/*
 * Exercises the web server's virtualization endpoints through a shared ServerFixture, covering
 * hypervisor, entity and guest-file browsing, VM details, backups, plans, VM groups, job lists,
 * restores, permissions, recovery points, proxies, vCloud content and Hedvig datastores. Each test
 * sends HTTP requests through the fixture and checks one of three things: the status code, the
 * JSON body, or the job that a request recorded in the fixture's CommServe estate. Several tests
 * change server state, such as plans, groups, datastores and new jobs, and read it back with a
 * later request, so the steps inside a test depend on their order.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GALLANIX.WebServer.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel with each other, which keeps the
    /// state changes these tests make from interleaving.
    /// </summary>
    [Collection("server")]
    public class BrowseAndRestoreTests
    {
        /// <summary>
        /// GUID of the VM most tests target, placed in URL paths and request bodies as the VM
        /// identifier.
        /// </summary>
        private const string Web01 = "50a1c3d2-0001-4e6f-8a9b-0c1d2e3f4a01";
        private readonly ServerFixture server;

        public BrowseAndRestoreTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Maps each array element to the string at a SelectToken path, defaulting to "name"; a
        /// dotted path such as "subClientEntity.subclientName" reaches nested properties, and an
        /// element without the path yields null instead of throwing.
        /// </summary>
        private static IEnumerable<string> Names(JToken list, string path = "name") => list.Select(item => (string)item.SelectToken(path));

        /// <summary>
        /// Sends a GET as the admin user asking for JSON, with extra request headers given as
        /// name/value pairs; it returns status and body together so callers can assert on error
        /// statuses.
        /// </summary>
        private Task<(HttpStatusCode, JToken)> Get(string url, params (string, string)[] headers) => server.Send(HttpMethod.Get, url, null, ServerFixture.Admin, "application/json", headers);

        /// <summary>
        /// Finds the job whose id is the first entry of the response's jobIds in the fixture's
        /// CommServe estate; Single fails the test if no job, or more than one job, has that id.
        /// </summary>
        private (string operation, string entityName, string backupLevel) Job(JToken resp)
        {
            var job = server.CommServe.estate.jobs.Single(j => j.jobId == (int)resp["jobIds"][0]);
            return (job.operation, job.entityName, job.backupLevel);
        }

        [Fact]
        public async Task HypervisorInventoryIsBrowsed()
        {
            // The root listing of pseudo client 1 returns two hosts in ascending order, and
            // inventoryPath descends into esx02.
            Assert.Equal(new[] { "esx01", "esx02" }, Names((await server.Ok(HttpMethod.Get, "VMBrowse?pseudoClientId=1"))["entities"]));
            Assert.Equal(new[] { "ds02" }, Names((await server.Ok(HttpMethod.Get, "VMBrowse?pseudoClientId=1&inventoryPath=esx02"))["entities"]));
            // The sortingInfo header "desc:Name" reverses the same root list.
            Assert.Equal(new[] { "esx02", "esx01" }, Names((await Get("VMBrowse?pseudoClientId=1", ("sortingInfo", "desc:Name"))).Item2["entities"]));
            (HttpStatusCode status, JToken body) = await Get("VMBrowse?pseudoClientId=0&server=vcenter02.dr.local", ("login", "administrator"), ("password", "secret"));
            // With pseudo client 0 the server is named in the query, and the credentials come from
            // the login and password headers.
            Assert.Equal(new[] { "esx-dr01" }, Names(body["entities"]));
            // A login the server does not accept yields NotFound.
            Assert.Equal(HttpStatusCode.NotFound, (await Get("VMBrowse?pseudoClientId=0&server=vcenter02.dr.local", ("login", "intruder"), ("password", "x"))).Item1);
            // Sending no credential headers at all yields InternalServerError, which differs from
            // the wrong-credential case above.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Get("VMBrowse?pseudoClientId=0&server=vcenter02.dr.local")).Item1);
        }

        [Fact]
        public async Task EntitiesAreBrowsedByNameAndProject()
        {
            // The host named in the path is browsed by default.
            Assert.Equal(new[] { "ds01", "VM Network" }, Names((await server.Ok(HttpMethod.Get, "VSBrowse/1/esx01"))["entities"]));
            // The entityName query value takes precedence over the path segment.
            Assert.Equal(new[] { "ds02" }, Names((await server.Ok(HttpMethod.Get, "VSBrowse/1/esx01?entityName=esx02"))["entities"]));
            // entityNameParam wins over both entityName and the path, so the dummy "x" segment
            // still returns esx01's contents.
            Assert.Equal(new[] { "ds01", "VM Network" }, Names((await server.Ok(HttpMethod.Get, "VSBrowse/1/x?entityName=esx02&entityNameParam=esx01"))["entities"]));
            // Nutanix browsing by container name is narrowed to project proj-b, which leaves only
            // ctr-2.
            Assert.Equal(new[] { "ctr-2" }, Names((await server.Ok(HttpMethod.Get, "VSBrowse/3/cluster-a?vendor=sysNutanix&requestType=browseByUViewName&projectId=proj-b"))["entities"]));
            (HttpStatusCode status, JToken body) = await server.Send(HttpMethod.Get, "VSBrowse/99/esx01");
            // An unknown hypervisor id gives 404, and errorMessage echoes the id.
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("Hypervisor [99] not found", (string)body["errorMessage"]);
            // Adding a server parameter on this route for hypervisor 1 produces a 500 response.
            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Send(HttpMethod.Get, "VSBrowse/1/esx01?server=vcenter01.lab.local")).Item1);
        }

        [Fact]
        public async Task GuestFoldersAndFilesAreBrowsed()
        {
            // Browsing the guest root lists folders and files together in one list.
            Assert.Equal(new[] { "Users", "Windows", "pagefile.sys" }, Names((await server.Ok(HttpMethod.Get, $"/VM/{Web01}/browse?pseudoClientId=1"))["items"]));
            // The path is URL-encoded, where %5C is a backslash, and foldersOnly drops files,
            // leaving only admin under Users.
            Assert.Equal(new[] { "admin" }, Names((await server.Ok(HttpMethod.Get, $"/VM/{Web01}/browse?pseudoClientId=1&path=%5CUsers&foldersOnly=true"))["items"]));
            // Without pseudoClientId the request is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Get, $"/VM/{Web01}/browse")).Item1);
        }

        [Fact]
        public async Task VirtualServerIsBrowsedWithCredentials()
        {
            (HttpStatusCode status, JToken body) = await Get("VS/2/hyperv01.lab.local", ("username", "hvadmin"), ("password", "secret"));
            // Hyper-V browsing takes username and password headers, not the login header that
            // VMBrowse uses.
            Assert.Equal(new[] { "hvhost01" }, Names(body["entities"]));
            // Leaving those headers out gives 400 here, whereas VMBrowse answers 500.
            Assert.Equal(HttpStatusCode.BadRequest, (await Get("VS/2/hyperv01.lab.local")).Item1);
        }

        [Fact]
        public async Task VMDetailsHaveThePartsAskedFor()
        {
            // Only the parts requested by query flags are filled: disks and toolsStatus were asked
            // for, so snapshots and nics come back as JSON null.
            JToken vm = (await server.Ok(HttpMethod.Get, $"/VMBrowse/{Web01}?pseudoClientId=1&disks=true&toolsStatus=true"))["vmStatusInfoList"][0];
            Assert.Equal(2, vm["disks"].Count());
            Assert.Equal("running", (string)vm["toolsStatus"]);
            Assert.Equal(JTokenType.Null, vm["snapshots"].Type);
            Assert.Equal(JTokenType.Null, vm["nics"].Type);
            // instanceId can replace pseudoClientId, and asking for snapshots alone returns
            // exactly one snapshot.
            Assert.Single((await server.Ok(HttpMethod.Get, $"/VMBrowse/{Web01}?instanceId=11&snapshots=true"))["vmStatusInfoList"][0]["snapshots"]);
            // Sending neither identifier is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Get, $"/VMBrowse/{Web01}")).Item1);
            // Pseudo client 2 answers 404 for this VM.
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Get, $"/VMBrowse/{Web01}?pseudoClientId=2")).Item1);
        }

        [Fact]
        public async Task VendorsVolumesAndSubclientOfVM()
        {
            // Vendors are plain strings rather than objects, so each one is cast directly, and
            // their order is checked.
            Assert.Equal(new[] { "vsVMware", "vsHyperV", "vsNutanix" }, (await server.Ok(HttpMethod.Get, "/Vendors"))["vendors"].Select(v => (string)v));
            // Volumes is a POST with no body, and every returned entity has type datastore.
            JToken volumes = (await server.Ok(HttpMethod.Post, "/Volumes"))["entities"];
            Assert.All(volumes, v => Assert.Equal("datastore", (string)v["type"]));
            Assert.Contains("ctr-2", Names(volumes));
            // This endpoint's body is a bare integer subclient id rather than an object, hence the
            // direct cast.
            Assert.Equal(11, (int)await server.Ok(HttpMethod.Get, "/VMSubclientId/" + Web01));
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Get, "/VMSubclientId/no-such-vm")).Item1);
        }

        [Fact]
        public async Task VMBackupAndPlan()
        {
            // The recorded job carries the VM's name as its entity, and its level is taken from
            // the backupLevel query value.
            Assert.Equal(("backup", "web01", "incrementalBackup"), Job(await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/backup?backupLevel=incrementalBackup")));
            // Without backupLevel, the job is recorded as a full backup.
            Assert.Equal("fullBackup", Job(await server.Ok(HttpMethod.Post, "/v2/vsa/vm/50a1c3d2-0003-4e6f-8a9b-0c1d2e3f4a03/backup")).backupLevel);

            // The assigned plan becomes visible through GetVMInfo on the next line.
            await server.Ok(HttpMethod.Put, "VM/Plan", new { vmGuids = new[] { Web01 }, planName = "silver" });
            Assert.Equal("silver", (string)(await server.Ok(HttpMethod.Post, "GetVMInfo", new { vmGuid = Web01 }))["vmStatusInfoList"][0]["planName"]);
            // The plan name platinum is refused through a non-zero errorCode in the body.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Put, "VM/Plan", new { vmGuids = new[] { Web01 }, planName = "platinum" }))["errorCode"]);
        }

        [Fact]
        public async Task VMGroupIsCreatedChangedAndDeleted()
        {
            // Groups are filtered by clientName, and their names sit under subClientEntity, so
            // Names is given that path.
            Assert.Equal(new[] { "hyperv-group" }, Names((await server.Ok(HttpMethod.Get, "/v2/vsa/vmgroups?clientName=hyperv01"))["subClientProperties"], "subClientEntity.subclientName"));
            JToken created = await server.Ok(HttpMethod.Post, "/v2/vsa/vmgroups", new { vmGroupName = "test-group", clientName = "vcenter02", backupValidationEnabled = true });
            // The new subclient id comes from the create response, and every later step uses it,
            // so these steps must run in this order.
            int id = (int)created["subClientProperties"][0]["subClientEntity"]["subclientId"];
            Assert.Contains("test-group", Names((await server.Ok(HttpMethod.Get, "/v2/vsa/vmgroups?clientName=vcenter02"))["subClientProperties"], "subClientEntity.subclientName"));

            // The update renames the group and clears backupValidationEnabled, and both changes
            // are read back from the single-group GET.
            await server.Ok(HttpMethod.Put, "/v2/vsa/vmgroups/" + id, new { vmGroupName = "renamed-group", backupValidationEnabled = false });
            JToken group = (await server.Ok(HttpMethod.Get, "/v2/vsa/vmgroups/" + id))["subClientProperties"][0];
            Assert.Equal(("renamed-group", false), ((string)group["subClientEntity"]["subclientName"], (bool)group["backupValidationEnabled"]));
            // The new group is a subclient of the CommServe database too.
            Assert.Equal(HttpStatusCode.OK, (await server.Send(HttpMethod.Get, "Replications/Monitors/streaming?subclientId=" + id)).Item1);

            // After the delete, a GET for the same id is NotFound.
            await server.Ok(HttpMethod.Delete, "/v2/vsa/vmgroups/" + id);
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Get, "/v2/vsa/vmgroups/" + id)).Item1);
            // Creating a group for client "nowhere" reports a non-zero errorCode.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Post, "/v2/vsa/vmgroups", new { vmGroupName = "orphan", clientName = "nowhere" }))["errorCode"]);
        }

        [Fact]
        public async Task JobVMsVMJobsAndNics()
        {
            // Browsing by job id 1001 lists the VMs in that job, in order.
            Assert.Equal(new[] { "web01", "db01", "old01" }, Names((await server.Ok(HttpMethod.Get, "/v2/vsa/vm/1001/browse"))["vmStatusInfoList"], "vmName"));
            Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Get, "/v2/vsa/vm/999999/browse")).Item1);

            // jobTypeList and a comma-separated statusList filter the VM's jobs; job 1005 is
            // absent here but appears once showAgedJobs is set, as the assertion two lines below
            // checks.
            var ids = (await server.Ok(HttpMethod.Get, $"v2/vsa/vm/{Web01}/jobs?jobTypeList=backup&statusList=Completed,Failed"))["jobs"].Select(j => (int)j["jobId"]).ToList();
            Assert.Contains(1001, ids);
            Assert.Contains(1003, ids);
            Assert.DoesNotContain(1005, ids);
            Assert.Contains(1005, (await server.Ok(HttpMethod.Get, $"v2/vsa/vm/{Web01}/jobs?showAgedJobs=true&backupLevel=fullBackup"))["jobs"].Select(j => (int)j["jobId"]));
            // A status that matches no jobs gives an empty jobs array; a missing property would
            // make Assert.Empty fail on null.
            Assert.Empty((await server.Ok(HttpMethod.Get, $"v2/vsa/vm/{Web01}/jobs?statusList=Killed"))["jobs"]);

            // The nics body is itself the array, so Names runs on the whole response and reads the
            // network property.
            Assert.Equal(new[] { "VM Network", "Backup Network" }, Names(await server.Ok(HttpMethod.Get, "/v2/vsa/vm/50a1c3d2-0002-4e6f-8a9b-0c1d2e3f4a02/nics"), "network"));
        }

        [Fact]
        public async Task RestoresInAndOutOfPlace()
        {
            // A restore with no body creates an in-place full restore.
            Assert.Equal("fullRestoreInPlace", Job(await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/restore")).operation);
            // recover stays in place when inPlaceRestore is not set to false, even though a
            // newName is sent.
            Assert.Equal("fullRestoreInPlace", Job(await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/recover", new { newName = "same" })).operation);
            // Setting inPlaceRestore to false with destination client 5 creates an out-of-place
            // job.
            Assert.Equal("fullRestoreOutOfPlace", Job(await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/recover", new { inPlaceRestore = false, newName = "web01-copy", destinationClientId = 5 })).operation);
            // Destination client 99 is answered with a non-zero errorCode.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/recover", new { inPlaceRestore = false, destinationClientId = 99 }))["errorCode"]);
            // For recoverfile the default differs from recover: paths sent without inPlaceRestore
            // go out of place, while a request with no body at all stays in place.
            Assert.Equal("fileRestoreInPlace", Job(await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/recoverfile", new { inPlaceRestore = true, paths = new[] { "\\Users\\notes.txt" } })).operation);
            Assert.Equal("fileRestoreOutOfPlace", Job(await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/recoverfile", new { paths = new[] { "\\Users\\notes.txt" } })).operation);
            Assert.Equal("fileRestoreInPlace", Job(await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/recoverfile")).operation);
        }

        [Fact]
        public async Task DiskConfigAndVMInfo()
        {
            // The disk configuration for this GUID lists a single disk.
            Assert.Equal(new[] { "db01.vmdk" }, Names((await server.Ok(HttpMethod.Post, "GetVMDiskConfig", new { vmGuid = "50a1c3d2-0002-4e6f-8a9b-0c1d2e3f4a02" }))["disks"]));
            // The same request sent as the Tenant user gets a non-zero errorCode.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Post, "GetVMDiskConfig", new { vmGuid = "50a1c3d2-0002-4e6f-8a9b-0c1d2e3f4a02" }, ServerFixture.Tenant))["errorCode"]);
            // GetVMInfo also accepts a VM name instead of a GUID.
            Assert.Equal(53, (int)(await server.Ok(HttpMethod.Post, "GetVMInfo", new { vmName = "app01" }))["vmStatusInfoList"][0]["clientId"]);
        }

        [Fact]
        public async Task PermissionsRecoveryPointsProxiesAndVCloudContent()
        {
            // Permission 2 yields two pseudo clients, and vendor=3 combined with filterAdminClient
            // narrows them to nutanix01.
            Assert.Equal(new[] { "vcenter01", "nutanix01" }, Names((await server.Ok(HttpMethod.Get, "VSPseudoClientsForPermission?permissionId=2"))["client"], "clientName"));
            Assert.Equal(new[] { "nutanix01" }, Names((await server.Ok(HttpMethod.Get, "VSPseudoClientsForPermission?permissionId=2&vendor=3&filterAdminClient=true"))["client"], "clientName"));
            // permissionId is required.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Get, "VSPseudoClientsForPermission")).Item1);

            // Extending recovery point 1 changes the expiryTime that a later snapshot browse
            // reports, and the next line reads it as a long.
            await server.Ok(HttpMethod.Put, "RecoveryPoint/Extend", new { vmGuid = Web01, recoveryPointId = 1, expiryTime = 1799000000 });
            Assert.Equal(1799000000, (long)(await server.Ok(HttpMethod.Get, $"/VMBrowse/{Web01}?pseudoClientId=1&snapshots=true"))["vmStatusInfoList"][0]["snapshots"][0]["expiryTime"]);
            // Recovery point 9, sent without an expiryTime, returns a non-zero errorCode.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Put, "RecoveryPoint/Extend", new { vmGuid = Web01, recoveryPointId = 9 }))["errorCode"]);

            // The two path segments select the proxies, and 7/12 and 28/1 give different lists.
            Assert.Equal(new[] { "proxy02" }, Names((await server.Ok(HttpMethod.Get, "Proxies/7/12"))["proxies"], "clientName"));
            Assert.Equal(new[] { "proxy01", "proxy02" }, Names((await server.Ok(HttpMethod.Get, "Proxies/28/1"))["proxies"], "clientName"));

            // Client 4's body is an array with exactly one entry, whose content array lists the
            // names in order.
            JToken content = await server.Ok(HttpMethod.Get, "v2/vsa/vcd/client/4/content");
            Assert.Equal(new[] { "finance-vapp", "base-template" }, content.Single()["content"].Select(c => (string)c));
            // Client 6 returns an empty top-level array.
            Assert.Empty(await server.Ok(HttpMethod.Get, "v2/vsa/vcd/client/6/content"));
            // Client id 0 is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Get, "v2/vsa/vcd/client/0/content")).Item1);
        }

        [Fact]
        public async Task HedvigDatastoresAreManaged()
        {
            JToken created = await server.Ok(HttpMethod.Post, "HedvigDatastore", new { datastore = new { name = "hedvig-test", sizeGB = 100, clientId = 5, vmHost = "esx-dr01", distributeStorageId = 9 } });
            // The create response returns a datastores list, and the new entry is picked out by
            // name to get its id.
            int id = (int)created["datastores"].Single(d => (string)d["name"] == "hedvig-test")["datastoreId"];
            // The update sends the id and the new size, after which listing by clientId 5 must
            // return exactly that datastore at 250 GB.
            await server.Ok(HttpMethod.Put, "HedvigDatastore", new { datastore = new { datastoreId = id, sizeGB = 250, clientId = 5, vmHost = "esx-dr01", distributeStorageId = 9 } });
            JToken listed = (await server.Ok(HttpMethod.Get, "HedVigDatastore?clientId=5"))["datastores"].Single();
            Assert.Equal(("hedvig-test", 250), ((string)listed["name"], (int)listed["sizeGB"]));
            // Filtering by distributeStorageId and VMHost returns hedvig-ds2.
            Assert.Equal(new[] { "hedvig-ds2" }, Names((await server.Ok(HttpMethod.Get, "HedVigDatastore?distributeStorageId=7&VMHost=esx02"))["datastores"]));

            // The delete carries the datastore id in the body of the DELETE request.
            await server.Ok(HttpMethod.Delete, "HedvigDatastore", new { datastore = new { datastoreId = id } });
            // The datastores property may be absent after deletion, so null is replaced by an
            // empty array before the check.
            Assert.Empty((await server.Ok(HttpMethod.Get, "HedVigDatastore?clientId=5"))["datastores"] ?? new JArray());
            // Deleting the same id a second time returns a non-zero errorCode.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Delete, "HedvigDatastore", new { datastore = new { datastoreId = id } }))["errorCode"]);
        }
    }
}
