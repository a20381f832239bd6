/*
 * Drives the VM provisioning endpoints (allocation policies, live mount, labs, VM operations and
 * lists, backup validation, impersonation and vCloud Director content) over HTTP with the shared
 * ServerFixture. Tests write through one request and read back through another or straight from
 * server.CommServe.estate, and they check both success replies and the status and text of
 * refusals. Changes stay in the shared estate for the rest of the collection's run.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GALLANIX.WebServer.Tests
{
    [Collection("server")]
    public class VMProvisioningTests
    {
        /// <summary>
        /// VM uuids used in the v2/vsa/vm routes.
        /// </summary>
        private const string Web01 = "50a1c3d2-0001-4e6f-8a9b-0c1d2e3f4a01";
        private const string Db01 = "50a1c3d2-0002-4e6f-8a9b-0c1d2e3f4a02";
        private const string Ntx01 = "50a1c3d2-0004-4e6f-8a9b-0c1d2e3f4a04";
        private readonly ServerFixture server;

        public VMProvisioningTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Like the replication tests' Ids but for string fields; SelectToken takes dotted paths
        /// such as "entity.vmAllocPolicyName".
        /// </summary>
        private static IEnumerable<string> Names(JToken list, string path) => list.Select(item => (string)item.SelectToken(path));

        [Fact]
        public async Task PolicyIsCreatedUpdatedAndDeleted()
        {
            // The new policy's id comes from policy.vmAllocPolicyId in the reply.
            JToken created = await server.Ok(HttpMethod.Post, "VMAllocationPolicy", new { policy = new { vendor = "vsHyperV", entity = new { vmAllocPolicyName = "test-policy" } } });
            int id = (int)created["policy"]["vmAllocPolicyId"];
            Assert.Contains("test-policy", Names((await server.Ok(HttpMethod.Get, "VMAllocationPolicy"))["policy"], "entity.vmAllocPolicyName"));

            // The update sends only vendor and isLiveMountEnabled; the read checks the flag is set
            // and the name is kept.
            await server.Ok(HttpMethod.Put, "VMAllocationPolicy/" + id, new { policy = new { vendor = "vsHyperV", isLiveMountEnabled = true } });
            JToken details = await server.Ok(HttpMethod.Get, "VMAllocationPolicy/" + id);
            Assert.True((bool)details["policy"][0]["isLiveMountEnabled"]);
            Assert.Equal("test-policy", (string)details["policy"][0]["entity"]["vmAllocPolicyName"]);

            await server.Ok(HttpMethod.Delete, "VMAllocationPolicy/" + id);
            Assert.DoesNotContain("test-policy", Names((await server.Ok(HttpMethod.Get, "VMAllocationPolicy"))["policy"], "entity.vmAllocPolicyName"));
            // Deleting the same id again gives 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Send(HttpMethod.Delete, "VMAllocationPolicy/" + id)).Item1);
        }

        [Fact]
        public async Task PolicyListFollowsItsQueryFilters()
        {
            // Without a query the disabled policy is left out; any query shows disabled ones by default.
            Assert.DoesNotContain("vmware-retired", Names((await server.Ok(HttpMethod.Get, "VMAllocationPolicy"))["policy"], "entity.vmAllocPolicyName"));
            // vendor=1 returns only vsVMware policies and, being a query, also shows the disabled
            // "vmware-retired".
            JToken vmware = (await server.Ok(HttpMethod.Get, "VMAllocationPolicy?vendor=1"))["policy"];
            Assert.Contains("vmware-retired", Names(vmware, "entity.vmAllocPolicyName"));
            Assert.All(vmware, p => Assert.Equal("vsVMware", (string)p["vendor"]));
            // The POST form filters by vendor name; for vsHyperV just "hyperv-newvm" is returned.
            JToken posted = await server.Ok(HttpMethod.Post, "GetVMAllocationPolicies", new { vendor = "vsHyperV" });
            Assert.Equal(new[] { "hyperv-newvm" }, Names(posted["policy"], "entity.vmAllocPolicyName"));
        }

        [Fact]
        public async Task EmptyPolicyBodyIsRejected()
        {
            (HttpStatusCode status, JToken body) = await server.Send(HttpMethod.Post, "VMAllocationPolicy", "");
            // The empty string is sent as an empty request body, not serialized; the reply is
            // plain text, so the body comes back as a string.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Unsupported input request passed.", (string)body);
            // PUT with an empty body gives 400 as well.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Put, "VMAllocationPolicy/1", "")).Item1);
        }

        [Fact]
        public async Task RequestsNeedAKnownAuthtoken()
        {
            // No Authtoken header and an unknown token both give 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send(HttpMethod.Get, "VMAllocationPolicy", token: null)).Item1);
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send(HttpMethod.Get, "VMAllocationPolicy", token: "forged")).Item1);
        }

        [Fact]
        public async Task TemplatesAreThoseOfTheVendorAddress()
        {
            // Only templates of the host at this vendor address are listed.
            JToken resp = await server.Ok(HttpMethod.Post, "GetVMTemplateListReq", new { vendorAddress = "hyperv01.lab.local" });
            Assert.Equal(new[] { "ubuntu-template" }, Names(resp["templates"], "name"));
        }

        [Fact]
        public async Task LiveMountStartsJobsThatShowAsActiveMounts()
        {
            // A live mount without a body and one with a named policy each start a job.
            JToken plain = await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/livemount");
            JToken withPolicy = await server.Ok(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/livemount", new { policyName = "vmware-livemount" });
            JToken mounts = await server.Ok(HttpMethod.Get, $"v2/vsa/vm/{Web01}/activemounts");
            Assert.Contains((int)plain["jobIds"][0], mounts.Select(m => (int)m["jobId"]));
            // The job started with a policy shows targetType VM_TARGET_IMAGE among the active
            // mounts.
            Assert.Contains(mounts, m => (int)m["jobId"] == (int)withPolicy["jobIds"][0] && (string)m["targetType"] == "VM_TARGET_IMAGE");

            // An unmount clears every active mount of the VM, both jobs above included.
            await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/liveunmount");
            Assert.Empty(await server.Ok(HttpMethod.Get, $"v2/vsa/vm/{Web01}/activemounts"));
        }

        [Fact]
        public async Task LiveMountRefusesWhatItCannotMount()
        {
            (HttpStatusCode status, JToken body) = await server.Send(HttpMethod.Post, $"/v2/vsa/vm/{Ntx01}/livemount");
            // Ntx01 is refused with 400 and text saying it is not supported for live mount.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("not supported for live mount", (string)body);

            (status, body) = await server.Send(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/livemount", new { policyName = "vmware-clone" });
            // A policy that exists but is of another kind gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, status);

            (status, body) = await server.Send(HttpMethod.Post, $"/v2/vsa/vm/{Web01}/livemount", new { policyName = "no-such-policy" });
            // An unknown policy gives 500 with its name in the message, as does an unknown VM.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("Policy [no-such-policy] details not found", (string)body);

            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Send(HttpMethod.Post, "/v2/vsa/vm/no-such-vm/livemount")).Item1);
        }

        [Fact]
        public async Task LabOperationsChangeTheLabs()
        {
            // Labs are changed through ManageVMLab with an action name; the lab id comes from
            // lab.labId.
            JToken created = await server.Ok(HttpMethod.Post, "ManageVMLab", new { action = "LAB_CREATE", lab = new { labName = "test-lab" } });
            int labId = (int)created["lab"]["labId"];
            Assert.Contains("test-lab", Names((await server.Ok(HttpMethod.Post, "GetVMLabs", new { }))["labs"], "labName"));

            await server.Ok(HttpMethod.Post, "ManageVMLab", new { action = "LAB_UPDATE", lab = new { labId, labName = "renamed-lab" } });
            // GetVMLabs with a labId returns just that lab, here under its new name.
            Assert.Equal("renamed-lab", (string)(await server.Ok(HttpMethod.Post, "GetVMLabs", new { labId }))["labs"][0]["labName"]);

            await server.Ok(HttpMethod.Post, "ManageVMLab", new { action = "LAB_DELETE", lab = new { labId } });
            // After deletion the lookup still answers 200, with a non-zero errorCode.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Post, "GetVMLabs", new { labId }))["errorCode"]);
        }

        [Fact]
        public async Task VMOperationRunsOnTheNamedVM()
        {
            // powerOn records a job against db01 in the estate, and the VM list then shows it as
            // statusOn.
            JToken resp = await server.Ok(HttpMethod.Post, "VMOperation", new { operationType = "powerOn", vmName = "db01" });
            Assert.Contains(server.CommServe.estate.jobs, j => j.jobId == (int)resp["jobIds"][0] && j.entityName == "db01" && j.operation == "powerOn");
            JToken vm = (await server.Ok(HttpMethod.Post, "getVirtualMachineList", new { vmName = "db01" }))["vmStatusInfoList"][0];
            Assert.Equal("statusOn", (string)vm["vmStatus"]);
            // An unknown VM name gives 200 with a non-zero errorCode.
            Assert.NotEqual(0, (int)(await server.Ok(HttpMethod.Post, "VMOperation", new { operationType = "powerOn", vmName = "no-such-vm" }))["errorCode"]);
        }

        [Fact]
        public async Task VirtualMachineListShowsWhatTheUserMaySee()
        {
            // Admin sees four VMs; the tenant token sees web01 and app01 in that order, and a
            // vendor filter leaves app01 alone.
            Assert.Equal(4, (await server.Ok(HttpMethod.Post, "getVirtualMachineList", new { }))["vmStatusInfoList"].Count());
            Assert.Equal(new[] { "web01", "app01" }, Names((await server.Ok(HttpMethod.Post, "getVirtualMachineList", new { }, ServerFixture.Tenant))["vmStatusInfoList"], "vmName"));
            Assert.Equal(new[] { "app01" }, Names((await server.Ok(HttpMethod.Post, "getVirtualMachineList", new { vendor = "vsHyperV" }))["vmStatusInfoList"], "vmName"));
        }

        [Fact]
        public async Task BackupValidationRunsWhereItIsEnabled()
        {
            // Backup validation starts one job where it is enabled (Web01, VM group 11) and gives
            // 400 where it is not (Db01, VM group 12).
            Assert.Single((await server.Ok(HttpMethod.Post, $"v2/vsa/vm/{Web01}/backupvalidation"))["jobIds"]);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, $"v2/vsa/vm/{Db01}/backupvalidation")).Item1);
            Assert.Single((await server.Ok(HttpMethod.Post, "v2/vsa/vmgroups/11/backupvalidation"))["jobIds"]);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, "v2/vsa/vmgroups/12/backupvalidation")).Item1);
        }

        [Fact]
        public async Task ImpersonationCredentialsAreSet()
        {
            // Credentials travel as login and password headers, and the estate keeps the login;
            // without them the PUT gives 400.
            await server.Ok(HttpMethod.Put, "ElteraImpersonation", null, ServerFixture.Admin, ("login", "svc-user"), ("password", "secret"));
            Assert.Equal("svc-user", server.CommServe.estate.impersonation.login);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Put, "ElteraImpersonation")).Item1);
        }

        [Fact]
        public async Task VCloudDirectorContentAndMetadata()
        {
            // ADD replies with the client's content, including the new vApp.
            JToken content = await server.Ok(HttpMethod.Put, "v2/vsa/vCD/Content/Manage", new { clientId = 4, operation = "ADD", content = new[] { new { name = "test-vapp", type = "vApp" } } });
            Assert.Contains("test-vapp", Names(content["content"], "name"));
            (HttpStatusCode status, _) = await server.Send(HttpMethod.Post, "v2/vsa/vCD/metadata", new { clientId = 4, name = "test-vapp", metadata = new[] { new { key = "owner", value = "qa" } } });
            // Setting metadata answers 202, so Send is used since Ok demands 200; the metadata is
            // checked in the estate directly.
            Assert.Equal(HttpStatusCode.Accepted, status);
            Assert.Contains(server.CommServe.estate.vcdContent, c => c.name == "test-vapp" && c.metadata.Any(m => m.key == "owner" && m.value == "qa"));
        }
    }
}
