// STAND-IN (see CommServe.cs): hypervisors and their inventory, access nodes, VM information and
// browsing, VM groups, jobs, backups and restores, DR groups and Hedvig datastores.
using System;
using System.Collections.Generic;
using System.Linq;
using GALLANIX.WebServer.Services;
using Microsoft.Data.Sqlite;
using XmlManagedMsg;

namespace CommServeStandIn
{
    /// <summary>An access node: a client with the virtualization package, the vendors it serves and its packages.</summary>
    public class AccessNode
    {
        public int clientId; public string clientName, hostName, osType; public int companyId;
        public List<int> vendors, packages;
    }

    public class ClientGroup { public int clientGroupId; public string clientGroupName; public List<int> clientIds; }

    public partial class CommServe
    {
        private static T Clone<T>(T message) where T : new() => (T)XMLDecoder.ReadXml(XMLDecoder.WriteXml(message), new T());

        private static bool IsRoot(string entityName) => string.IsNullOrEmpty(entityName) || entityName == "dummy" || entityName == "/" || entityName == "\\";

        /// <summary>Whether each filter names a member of the message that has the filter's value.</summary>
        private static bool HasValues(object message, List<CvEntitiesMsg.NameValue> filters)
        {
            return (filters ?? new List<CvEntitiesMsg.NameValue>()).All(f => Same(Convert.ToString(message.GetType().GetField(f.name)?.GetValue(message)), f.value));
        }

        private void LoadVirtualizationRows(SqliteConnection db)
        {
            foreach (AppMsg.VMStatusInfo vm in estate.vms)
            {
                DbRows.Insert(db, "vm", vm);
                foreach (int userId in vm.userIds ?? new List<int>())
                {
                    DbRows.Execute(db, "INSERT INTO vm_user (strGUID, userId) VALUES (@guid, @user)", ("@guid", vm.strGUID), ("@user", userId));
                }
            }
            foreach (AccessNode node in estate.accessNodes)
            {
                foreach (int vendor in node.vendors ?? new List<int>())
                {
                    DbRows.Execute(db, "INSERT INTO access_node (clientId, clientName, hostName, vendor, osType, companyId) VALUES (@id, @name, @host, @vendor, @os, @company)",
                        ("@id", node.clientId), ("@name", node.clientName), ("@host", node.hostName), ("@vendor", vendor.ToString()), ("@os", node.osType), ("@company", node.companyId));
                }
                foreach (int package in node.packages ?? new List<int>())
                {
                    DbRows.Execute(db, "INSERT INTO client_package (clientId, packageId) VALUES (@id, @package)", ("@id", node.clientId), ("@package", package));
                }
            }
            foreach (ClientGroup group in estate.clientGroups)
            {
                foreach (int clientId in group.clientIds ?? new List<int>())
                {
                    DbRows.Execute(db, "INSERT INTO client_group (clientGroupId, clientGroupName, clientId) VALUES (@id, @name, @client)", ("@id", group.clientGroupId), ("@name", group.clientGroupName), ("@client", clientId));
                }
            }
            foreach (AppMsg.VSPseudoClient hypervisor in estate.hypervisors) DbRows.Insert(db, "vs_instance", hypervisor);
        }

        private void SaveVmStatus(AppMsg.VMStatusInfo vm, AppMsg.VmStatusEnum status)
        {
            vm.vmStatus = status;
            using SqliteConnection db = Db();
            DbRows.Execute(db, "UPDATE vm SET vmStatus = @status WHERE strGUID = @guid", ("@status", status), ("@guid", vm.strGUID));
        }

        private AppMsg.VSPseudoClient Hypervisor(AppMsg.Associations association)
        {
            CvEntitiesMsg.SubClientEntity entity = association?.entity?.FirstOrDefault();
            return entity == null ? null : estate.hypervisors.Find(h => entity.clientId != 0 ? h.clientId == entity.clientId : Same(h.clientName, entity.clientName));
        }

        private static AppMsg.VMStatusInfoResp Vms(IEnumerable<AppMsg.VMStatusInfo> vms) => new AppMsg.VMStatusInfoResp { vmStatusInfoList = vms.ToList() };

        private List<CvEntitiesMsg.ClientEntity> AccessNodes(IEnumerable<string> names, out string unknown)
        {
            var nodes = new List<CvEntitiesMsg.ClientEntity>();
            unknown = null;
            foreach (string name in names ?? new List<string>())
            {
                AccessNode node = estate.accessNodes.Find(n => Same(n.clientName, name));
                if (node == null) unknown = name; else nodes.Add(new CvEntitiesMsg.ClientEntity { clientId = node.clientId, clientName = node.clientName, hostName = node.hostName });
            }
            return nodes;
        }

        /// <summary>The backup jobs of the VM or of its VM group.</summary>
        private IEnumerable<JobManagerMsg.JobInfo> VmJobs(AppMsg.VMStatusInfo vm)
        {
            return estate.jobs.Where(j => (j.entityType == "vm" && j.entityId == vm.strGUID) || (j.entityType == "vmGroup" && j.entityId == vm.vmGroupId.ToString()));
        }

        private object DatastoreOperation(TMMsgMsg.VMProvisioningOption r)
        {
            IdaMsg.HedvigDatastore datastore = r.datastore ?? new IdaMsg.HedvigDatastore();
            int index = estate.datastores.FindIndex(d => d.datastoreId == datastore.datastoreId);
            if (r.operationType == TMMsgMsg.VMOperationType.createDatastore)
            {
                if (string.IsNullOrEmpty(datastore.name)) return Error<IdaMsg.GetHedvigDatastoresResp>("A datastore needs a name");
                datastore.datastoreId = NextId(estate.datastores.Select(d => d.datastoreId));
                estate.datastores.Add(datastore);
            }
            else if (index < 0)
            {
                return Error<IdaMsg.GetHedvigDatastoresResp>("Datastore [" + datastore.datastoreId + "] not found");
            }
            else if (r.operationType == TMMsgMsg.VMOperationType.editDatastore)
            {
                datastore.name ??= estate.datastores[index].name;
                estate.datastores[index] = datastore;
            }
            else
            {
                estate.datastores.RemoveAt(index);
            }
            return new IdaMsg.GetHedvigDatastoresResp { datastores = estate.datastores };
        }

        private void RegisterVirtualization()
        {
            RegisterHypervisors();
            RegisterVms();
            RegisterGroupsAndJobs();
        }

        private void RegisterHypervisors()
        {
            On<AppMsg.CreatePseudoClientRequest>(r =>
            {
                string name = r.entity?.clientName;
                AppMsg.VirtualServerInstance instance = r.clientInfo?.virtualServerClientProperties?.virtualServerInstanceInfo;
                if (string.IsNullOrEmpty(name) || instance == null || estate.hypervisors.Any(h => Same(h.clientName, name)))
                {
                    return Error<AppMsg.CreatePseudoClientResponse>("A new hypervisor needs a name of its own and its instance");
                }
                var members = instance.associatedClients?.memberServers ?? new List<AppMsg.MemberServer>();
                var names = members.Where(m => m.client._type_ == CvEntitiesMsg.EntityType.client).Select(m => m.client.clientName).ToList();
                foreach (var group in members.Where(m => m.client._type_ == CvEntitiesMsg.EntityType.clientGroup))
                {
                    ClientGroup clientGroup = estate.clientGroups.Find(g => Same(g.clientGroupName, group.client.clientGroupName));
                    if (clientGroup == null) return Error<AppMsg.CreatePseudoClientResponse>("Client group [" + group.client.clientGroupName + "] not found");
                    names.AddRange(estate.accessNodes.Where(n => clientGroup.clientIds.Contains(n.clientId)).Select(n => n.clientName));
                }
                var proxies = AccessNodes(names.Distinct(), out string unknown);
                if (unknown != null) return Error<AppMsg.CreatePseudoClientResponse>("Access node [" + unknown + "] not found");
                CommonMsg.UserPassword credentials = instance.vmwareVendor?.virtualCenter ?? instance.hyperV?.credentials;
                var hypervisor = new AppMsg.VSPseudoClient
                {
                    clientId = NextId(estate.clients.Select(c => c.clientId).Concat(estate.hypervisors.Select(h => h.clientId)).Concat(estate.accessNodes.Select(n => n.clientId))),
                    instanceId = NextId(estate.hypervisors.Select(h => h.instanceId)), clientName = name, vendor = instance.vsInstanceType,
                    hostName = instance.vmwareVendor?.vcenterHostName ?? instance.hyperV?.serverName, userName = credentials?.userName, password = credentials?.password, proxies = proxies
                };
                estate.hypervisors.Add(hypervisor);
                using SqliteConnection db = Db();
                DbRows.Insert(db, "vs_instance", hypervisor);
                return new AppMsg.CreatePseudoClientResponse { entity = new CvEntitiesMsg.ClientEntity { clientId = hypervisor.clientId, clientName = name, hostName = hypervisor.hostName } };
            });

            On<AppMsg.VSPseudoClientsRequest>(r =>
            {
                var hypervisors = estate.hypervisors.Where(h => (r.clientId == 0 || h.clientId == r.clientId) && (r.provider == null || h.companyId == r.provider.providerId)).ToList();
                return r.clientId != 0 && hypervisors.Count == 0 ? Error<AppMsg.VSPseudoClientsResponse>("Hypervisor [" + r.clientId + "] not found") : new AppMsg.VSPseudoClientsResponse { client = hypervisors };
            });

            On<AppMsg.UpdatePseudoClientRequest>(r =>
            {
                AppMsg.VSPseudoClient hypervisor = Hypervisor(r.association);
                ApiMsg.UpdateHyperVisorDetailsReq details = r.details ?? new ApiMsg.UpdateHyperVisorDetailsReq();
                if (hypervisor == null) return Error<ApiMsg.GenericResp>("Hypervisor not found");
                if (details.clients != null)
                {
                    var proxies = AccessNodes(details.clients, out string unknown);
                    if (unknown != null) return Error<ApiMsg.GenericResp>("Access node [" + unknown + "] not found");
                    hypervisor.proxies = proxies;
                }
                hypervisor.hostName = details.hostname ?? hypervisor.hostName;
                hypervisor.userName = details.username ?? hypervisor.userName;
                hypervisor.password = details.password ?? hypervisor.password;
                return new ApiMsg.GenericResp();
            });

            On<AppMsg.GetInstancePropertiesRequest>(r =>
            {
                AppMsg.VSPseudoClient h = Hypervisor(r.association);
                return h == null ? Error<AppMsg.GetInstancePropertiesResponse>("Hypervisor not found")
                    : new AppMsg.GetInstancePropertiesResponse { instanceProperties = new List<AppMsg.InstanceProperties> { new AppMsg.InstanceProperties { instanceId = h.instanceId, clientId = h.clientId, clientName = h.clientName, vendor = h.vendor } } };
            });

            On<AppMsg.DeleteClientRequest>(r =>
            {
                AppMsg.VSPseudoClient hypervisor = Hypervisor(r.association);
                if (hypervisor == null) return Error<ApiMsg.GenericResp>("Hypervisor not found");
                if (!r.forceDelete && estate.vms.Any(vm => vm.pseudoClientId == hypervisor.clientId && !vm.isDeleted))
                {
                    return Error<ApiMsg.GenericResp>("Hypervisor [" + hypervisor.clientName + "] has VMs; delete it with forceDelete");
                }
                estate.hypervisors.Remove(hypervisor);
                using SqliteConnection db = Db();
                DbRows.Execute(db, "DELETE FROM vs_instance WHERE instanceId = @id", ("@id", hypervisor.instanceId));
                return new ApiMsg.GenericResp();
            });

            On<AppMsg.VSPseudoClientInventoryReq>(r => estate.hypervisors.Any(h => h.clientId == r.pseudoClientId)
                ? Vms(estate.vms.Where(vm => vm.pseudoClientId == r.pseudoClientId && !vm.isDeleted)) : Error<AppMsg.VMStatusInfoResp>("Hypervisor [" + r.pseudoClientId + "] not found"));

            On<EVGuiMsg.VMBrowseReq>(r =>
            {
                var sources = estate.hypervisors.Where(h => !string.IsNullOrEmpty(r.server) ? Same(h.hostName, r.server) || Same(h.clientName, r.server) : r.pseudoClientId == 0 || h.clientId == r.pseudoClientId).ToList();
                if (sources.Count == 0) return Error<EVGuiMsg.VMBrowseResp>("Hypervisor [" + (string.IsNullOrEmpty(r.server) ? r.pseudoClientId.ToString() : r.server) + "] not found");
                if (!string.IsNullOrEmpty(r.server) && !Same(r.credentials?.userName, sources[0].userName)) return Error<EVGuiMsg.VMBrowseResp>("Invalid credentials for [" + r.server + "]");
                string project = null, parent = r.entityName;
                if (parent != null && parent.Contains("\u0012\u0012"))
                {
                    string[] parts = parent.Split("\u0012\u0012");
                    project = parts[0];
                    parent = parts[1];
                }
                // A type filter searches the whole tree; otherwise the children of the entity are given.
                var entities = sources.SelectMany(h => h.inventory ?? new List<EVGuiMsg.VMBrowseEntity>()).Where(e => !string.IsNullOrEmpty(r.filter) ? Same(e.type, r.filter)
                    : IsRoot(parent) ? string.IsNullOrEmpty(e.parent) : Same(e.parent, parent)).Where(e => string.IsNullOrEmpty(project) || Same(e.project, project)).ToList();
                if (r.includeVMs)
                {
                    entities.AddRange(estate.vms.Where(vm => sources.Any(h => h.clientId == vm.pseudoClientId) && !vm.isDeleted).Select(vm => new EVGuiMsg.VMBrowseEntity { name = vm.vmName, type = "vm" }));
                }
                if (r.sortDirection != 0) entities = (r.sortDirection > 0 ? entities.OrderBy(e => e.name) : entities.OrderByDescending(e => e.name)).ToList();
                return new EVGuiMsg.VMBrowseResp { entities = entities };
            });

            On<AppMsg.GetVendorsReq>(r => new AppMsg.GetVendorsResp { vendors = estate.hypervisors.Select(h => h.vendor).Distinct().OrderBy(v => v).ToList() });

            On<AppMsg.VSPseudoClientsForPermissionReq>(r => new AppMsg.VSPseudoClientsResponse
            {
                client = estate.hypervisors.Where(h => (h.permissionIds?.Contains(r.permissionId) ?? false) && (r.vendor == CommonMsg.VSVendor.vsNone || h.vendor == r.vendor) && !(r.filterAdminClient && h.companyId == 0)).ToList()
            });

            On<AppMsg.GetProxiesReq>(r =>
            {
                int clientId = r.entityType == CvEntitiesMsg.EntityType.subclient ? estate.vmGroups.Find(g => g.subClientEntity.subclientId == r.entityId)?.subClientEntity.clientId ?? 0 : r.entityId;
                if (r.entityType == CvEntitiesMsg.EntityType.clientGroup)
                {
                    ClientGroup group = estate.clientGroups.Find(g => g.clientGroupId == r.entityId);
                    return group == null ? Error<AppMsg.GetProxiesResp>("Client group [" + r.entityId + "] not found")
                        : new AppMsg.GetProxiesResp { proxies = AccessNodes(estate.accessNodes.Where(n => group.clientIds.Contains(n.clientId)).Select(n => n.clientName), out _) };
                }
                AppMsg.VSPseudoClient hypervisor = estate.hypervisors.Find(h => h.clientId == clientId);
                return hypervisor == null ? Error<AppMsg.GetProxiesResp>(r.entityType + " [" + r.entityId + "] not found") : new AppMsg.GetProxiesResp { proxies = hypervisor.proxies };
            });

            On<IdaMsg.GetHedvigDatastoresReq>(r => new IdaMsg.GetHedvigDatastoresResp
            {
                datastores = estate.datastores.Where(d => (r.clientId == 0 || d.clientId == r.clientId) && Matches(r.vmHost, d.vmHost) && (r.distributeStorageId == 0 || d.distributeStorageId == r.distributeStorageId)).ToList()
            });
        }

        private void RegisterVms()
        {
            On<AppMsg.VMEntityCacheReq>(r =>
            {
                var vms = estate.vms.Where(vm => (r.vendor == CommonMsg.VSVendor.systemId || vm.vendor == r.vendor) && HasValues(vm, r.filters)).ToList();
                return vms.Count == 0 ? Error<AppMsg.VMStatusInfoResp>("No VM in the entity cache matches") : Vms(vms);
            });

            On<IdaMsg.BrowseVMGuestReq>(r =>
            {
                AppMsg.VMStatusInfo vm = FindVm(r.vmGuid, null, 0);
                return vm == null ? Error<IdaMsg.BrowseVMGuestResp>("VM [" + r.vmGuid + "] not found")
                    : new IdaMsg.BrowseVMGuestResp { items = (vm.guestFiles ?? new List<IdaMsg.GuestFile>()).Where(f => Same(f.path, r.path ?? "\\") && (!r.foldersOnly || f.isFolder)).ToList() };
            });

            On<IdaMsg.BrowseVMDetailsReq>(r =>
            {
                AppMsg.VMStatusInfo found = FindVm(r.vmGuid, null, 0);
                if (found == null || (r.pseudoClientId != 0 && found.pseudoClientId != r.pseudoClientId) || (r.instanceId != 0 && found.vmGroupId != r.instanceId))
                {
                    return Error<AppMsg.VMStatusInfoResp>("VM [" + r.vmGuid + "] not found");
                }
                AppMsg.VMStatusInfo vm = Clone(found);
                if (!r.snapshots) vm.snapshots = null;
                if (!r.disks) vm.disks = null;
                if (!r.networks) vm.nics = null;
                if (!r.toolsStatus) vm.toolsStatus = null;
                vm.guestFiles = null;
                return Vms(new[] { vm });
            });

            On<IdaMsg.GetVMDiskConfigReq>(r =>
            {
                AppMsg.VMStatusInfo vm = FindVm(r.vmGuid, null, r.user?.userId ?? 0);
                return vm == null ? Error<IdaMsg.GetVMDiskConfigResp>("VM [" + r.vmGuid + "] not found") : new IdaMsg.GetVMDiskConfigResp { disks = vm.disks };
            });

            On<IdaMsg.GetVMInfoReq>(r =>
            {
                AppMsg.VMStatusInfo vm = FindVm(r.vmGuid, r.vmName, 0);
                return vm == null ? Error<AppMsg.VMStatusInfoResp>("VM [" + (r.vmGuid ?? r.vmName) + "] not found") : Vms(new[] { vm });
            });

            On<IdaMsg.SetLiveBrowseRecoveryPointsReq>(r =>
            {
                IdaMsg.VMSnapshot point = FindVm(r.vmGuid, null, 0)?.snapshots?.Find(s => s.id == r.recoveryPointId);
                if (point == null) return Error<ApiMsg.GenericResp>("Recovery point [" + r.recoveryPointId + "] of VM [" + r.vmGuid + "] not found");
                point.expiryTime = r.expiryTime;
                return new ApiMsg.GenericResp();
            });

            On<AppMsg.AssociateVMToPlanRequest>(r =>
            {
                if (!estate.plans.Contains(r.planName)) return Error<ApiMsg.GenericResp>("Plan [" + r.planName + "] not found");
                var vms = (r.vmGuids ?? new List<string>()).Select(guid => FindVm(guid, null, 0)).ToList();
                if (vms.Count == 0 || vms.Contains(null)) return Error<ApiMsg.GenericResp>("A VM to associate is not found");
                vms.ForEach(vm => vm.planName = r.planName);
                return new ApiMsg.GenericResp();
            });

            On<ApiMsg.VMRestoreJobReq>(r =>
            {
                AppMsg.VMStatusInfo vm = r.vmGuid == null ? null : FindVm(r.vmGuid, null, 0);
                AppMsg.SubClientInfo group = estate.vmGroups.Find(g => g.subClientEntity.subclientId == r.vmGroupId);
                if (vm == null && group == null) return Error<TMMsgMsg.JobResp>("VM [" + r.vmGuid + "] or VM group [" + r.vmGroupId + "] not found");
                int destination = r.restore?.destinationClientId ?? 0;
                if (!r.inPlace && destination != 0 && !estate.hypervisors.Any(h => h.clientId == destination)) return Error<TMMsgMsg.JobResp>("Destination [" + destination + "] not found");
                string operation = (r.fileLevel ? "fileRestore" : "fullRestore") + (r.inPlace ? "InPlace" : "OutOfPlace");
                return Jobs(vm != null ? StartJob(operation, vm.vmName, 0, "vm", vm.strGUID) : StartJob(operation, group.subClientEntity.subclientName, 0, "vmGroup", r.vmGroupId));
            });
        }

        private void RegisterGroupsAndJobs()
        {
            On<AppMsg.VMGroupOperationReq>(r =>
            {
                ApiMsg.VMGroupReq change = r.group ?? new ApiMsg.VMGroupReq();
                using SqliteConnection db = Db();
                if (r.operation == AppMsg.VMGroupOperation.CREATE)
                {
                    CvEntitiesMsg.SubClientEntity client = r.association?.entity?.FirstOrDefault() ?? new CvEntitiesMsg.SubClientEntity { clientId = change.clientId, clientName = change.clientName };
                    AppMsg.VSPseudoClient hypervisor = estate.hypervisors.Find(h => client.clientId != 0 ? h.clientId == client.clientId : Same(h.clientName, client.clientName));
                    if (hypervisor == null || string.IsNullOrEmpty(change.vmGroupName)) return Error<AppMsg.GetSubClientPropertiesResponse>("A VM group needs a name and a hypervisor");
                    var entity = new CvEntitiesMsg.SubClientEntity
                    {
                        subclientId = NextId(estate.vmGroups.Select(g => g.subClientEntity.subclientId).Concat(estate.subclients.Select(s => s.subclientId))),
                        subclientName = change.vmGroupName, clientId = hypervisor.clientId, clientName = hypervisor.clientName, applicationId = 106, instanceId = hypervisor.instanceId
                    };
                    var created = new AppMsg.SubClientInfo { subClientEntity = entity, backupValidationEnabled = change.backupValidationEnabled ?? false, planName = change.planName };
                    estate.vmGroups.Add(created);
                    DbRows.Insert(db, "subclient", entity);
                    return new AppMsg.GetSubClientPropertiesResponse { subClientProperties = new List<AppMsg.SubClientInfo> { created } };
                }
                AppMsg.SubClientInfo group = estate.vmGroups.Find(g => g.subClientEntity.subclientId == r.vmGroupId);
                if (group == null) return Error<AppMsg.GetSubClientPropertiesResponse>("VM group [" + r.vmGroupId + "] not found");
                if (r.operation == AppMsg.VMGroupOperation.DELETE)
                {
                    estate.vmGroups.Remove(group);
                    DbRows.Execute(db, "DELETE FROM subclient WHERE subclientId = @id", ("@id", r.vmGroupId));
                    return new AppMsg.GetSubClientPropertiesResponse();
                }
                group.subClientEntity.subclientName = change.vmGroupName ?? group.subClientEntity.subclientName;
                group.backupValidationEnabled = change.backupValidationEnabled ?? group.backupValidationEnabled;
                group.planName = change.planName ?? group.planName;
                DbRows.Update(db, "subclient", group.subClientEntity, "subclientId", r.vmGroupId);
                return new AppMsg.GetSubClientPropertiesResponse { subClientProperties = new List<AppMsg.SubClientInfo> { group } };
            });

            On<JobManagerMsg.JobGetIndexInfoReq>(r =>
            {
                var backups = estate.jobs.Where(j => j.backupCopyStatus != null);
                if (r.jobId != 0) backups = backups.Where(j => j.jobId == r.jobId);
                if (r.vmSourceClient?.subclientId > 0) backups = backups.Where(j => j.entityType == "vmGroup" && j.entityId == r.vmSourceClient.subclientId.ToString());
                if (r.vmSourceClient?.clientId > 0)
                {
                    var vms = estate.vms.Where(vm => vm.pseudoClientId == r.vmSourceClient.clientId).ToList();
                    backups = backups.Where(j => vms.Any(vm => VmJobs(vm).Contains(j)));
                }
                if (r.vmClient?.clientId > 0)
                {
                    AppMsg.VMStatusInfo vm = estate.vms.Find(v => v.clientId == r.vmClient.clientId);
                    backups = vm == null ? Enumerable.Empty<JobManagerMsg.JobInfo>() : backups.Where(j => VmJobs(vm).Contains(j));
                }
                return new JobManagerMsg.JobListResp { jobs = backups.ToList() };
            });

            On<JobManagerMsg.GetJobVMsReq>(r =>
            {
                JobManagerMsg.JobInfo job = estate.jobs.Find(j => j.jobId == r.jobId);
                if (job == null) return Error<AppMsg.VMStatusInfoResp>("Job [" + r.jobId + "] not found");
                return Vms(estate.vms.Where(vm => VmJobs(vm).Contains(job)));
            });

            On<JobManagerMsg.GetVMJobsReq>(r =>
            {
                AppMsg.VMStatusInfo vm = FindVm(r.vmGuid, null, 0);
                if (vm == null) return Error<JobManagerMsg.JobListResp>("VM [" + r.vmGuid + "] not found");
                string[] types = (r.jobTypeList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries), statuses = (r.statusList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                long since = long.TryParse(r.completedJobLookupTime, out long lookup) ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - lookup : 0;
                var jobs = VmJobs(vm).Where(j => (types.Length == 0 || types.Any(t => Same(t, j.operation))) && (statuses.Length == 0 || statuses.Any(s => Same(s, j.status)))
                    && Matches(r.backupLevel, j.backupLevel) && j.startTime >= since && (!j.isAged || Same(r.showAgedJobs, "true"))).ToList();
                return new JobManagerMsg.JobListResp { jobs = jobs };
            });

            On<ApiMsg.GetDRGroupsReq>(r =>
            {
                var groups = estate.drGroups.Where(g => (r.drGroupId == 0 || g.drGroupId == r.drGroupId) && (r.operationType == IdaMsg.VAppOperation.eb_None || g.operationType == r.operationType))
                    .Select(g => r.advanced ? g : new ApiMsg.VirtualApp { drGroupId = g.drGroupId, name = g.name, operationType = g.operationType }).ToList();
                return r.drGroupId != 0 && groups.Count == 0 ? Error<ApiMsg.GetDRGroupsResp>("DR group [" + r.drGroupId + "] not found") : new ApiMsg.GetDRGroupsResp { drGroups = groups };
            });

            On<ApiMsg.VirtualAppReq>(r =>
            {
                int index = estate.drGroups.FindIndex(g => g.drGroupId == r.drGroupId);
                if (r.drGroupId != 0 && index < 0) return Error<ApiMsg.GetDRGroupsResp>("DR group [" + r.drGroupId + "] not found");
                if (r.delete)
                {
                    estate.drGroups.RemoveAt(index);
                    return new ApiMsg.GetDRGroupsResp();
                }
                ApiMsg.VirtualApp group = r.vApp ?? new ApiMsg.VirtualApp();
                if (string.IsNullOrEmpty(group.name) || (group.vmGuids ?? new List<string>()).Any(guid => FindVm(guid, null, 0) == null))
                {
                    return Error<ApiMsg.GetDRGroupsResp>("A DR group needs a name and VMs that exist");
                }
                if (index < 0)
                {
                    group.drGroupId = NextId(estate.drGroups.Select(g => g.drGroupId));
                    estate.drGroups.Add(group);
                }
                else
                {
                    group.drGroupId = r.drGroupId;
                    estate.drGroups[index] = group;
                }
                return new ApiMsg.GetDRGroupsResp { drGroups = new List<ApiMsg.VirtualApp> { group } };
            });

            On<ApiMsg.DRGroupClientListReq>(r =>
            {
                if (!estate.hypervisors.Any(h => h.clientId == r.sourceClientId)) return Error<AppMsg.VMStatusInfoResp>("Hypervisor [" + r.sourceClientId + "] not found");
                return Vms(estate.vms.Where(vm => vm.pseudoClientId == r.sourceClientId && !vm.isDeleted && (r.entityType != (int)CvEntitiesMsg.EntityType.subclient || vm.vmGroupId == r.entityId)));
            });

            On<ApiMsg.DRGroupJobStatsReq>(r =>
            {
                var jobs = estate.jobs.Where(j => (r.jobId == -1 || j.jobId == r.jobId) && (r.drGroupId == -1 || (j.entityType == "drGroup" && j.entityId == r.drGroupId.ToString()))
                    && (r.clientId == 0 || estate.vms.Any(vm => vm.clientId == r.clientId && VmJobs(vm).Contains(j)))).ToList();
                return new JobManagerMsg.JobListResp
                {
                    jobs = jobs, running = jobs.Count(j => j.status == "Running"), completed = jobs.Count(j => j.status == "Completed"), failed = jobs.Count(j => j.status == "Failed")
                };
            });

            On<ApiMsg.AutoFailoverOpReq>(r =>
            {
                ApiMsg.VirtualApp group = estate.drGroups.Find(g => g.drGroupId == r.drGroupId);
                if (group == null) return Error<TMMsgMsg.JobResp>("DR group [" + r.drGroupId + "] not found");
                if (r.operation != ApiMsg.AutoFailoverOperation.FAILOVER)
                {
                    group.autoFailoverEnabled = r.operation == ApiMsg.AutoFailoverOperation.ENABLE;
                    return Jobs();
                }
                return group.autoFailoverEnabled ? Jobs(StartJob("autoFailover", group.name, 0, "drGroup", group.drGroupId)) : Error<TMMsgMsg.JobResp>("Auto failover is not enabled for DR group [" + group.name + "]");
            });
        }
    }
}
