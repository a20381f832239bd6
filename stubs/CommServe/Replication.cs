// STAND-IN (see CommServe.cs): replication pairs, replication groups and continuous replication.
// The pairs and groups live in the CommServe database, where the web server's contexts read them.
using System.Collections.Generic;
using System.Linq;
using BlockReplicationMsg;
using GALLANIX.WebServer.Services;
using Microsoft.Data.Sqlite;

namespace CommServeStandIn
{
    public partial class CommServe
    {
        private SqliteConnection Db() => DbRows.Open(connectionString);

        /// <summary>Creates the schema where missing and puts the estate's rows in the database.</summary>
        private void LoadDatabase()
        {
            DbRows.ApplySchema(connectionString);
            using SqliteConnection db = Db();
            foreach (string table in new[] { "subclient", "vsa_replication", "livesync_pair", "replication_job", "blr_pair", "replication_group", "array_replication", "vm", "vm_user", "access_node", "client_package", "client_group", "vs_instance" })
            {
                DbRows.Execute(db, "DELETE FROM " + table);
            }
            foreach (var subclient in estate.subclients.Concat(estate.vmGroups.Select(g => g.subClientEntity))) DbRows.Insert(db, "subclient", subclient);
            foreach (var pair in estate.vsaPairs) InsertPair(db, "vsa_replication", pair, pair.replicationId, pair.associatedJobs);
            foreach (var pair in estate.liveSyncPairs) InsertPair(db, "livesync_pair", pair, pair.replicationId, pair.associatedJobs);
            foreach (var pair in estate.blrPairs) DbRows.Insert(db, "blr_pair", pair);
            foreach (var group in estate.replicationGroups) DbRows.Insert(db, "replication_group", group);
            foreach (var entity in estate.arrayEntities) DbRows.Insert(db, "array_replication", entity);
            LoadVirtualizationRows(db);
        }

        private static void InsertPair(SqliteConnection db, string table, object pair, int replicationId, List<AppMsg.LivesyncAssociatedJob> jobs)
        {
            DbRows.Insert(db, table, pair);
            foreach (var job in jobs ?? new List<AppMsg.LivesyncAssociatedJob>())
            {
                DbRows.Execute(db, "INSERT INTO replication_job (replicationId, jobId, failureReason) VALUES (@id, @job, @reason)", ("@id", replicationId), ("@job", job.jobId), ("@reason", job.failureReason));
            }
        }

        private static List<ApiMsg.ReplicationGroup> Groups(SqliteConnection db, int replicationGroupId)
        {
            return DbRows.Read<ApiMsg.ReplicationGroup>(db, "SELECT * FROM replication_group WHERE @id = 0 OR replicationGroupId = @id ORDER BY replicationGroupId", ("@id", replicationGroupId));
        }

        private static bool BlrPairExists(SqliteConnection db, int pairId)
        {
            return DbRows.Read<BlockReplicationInfo>(db, "SELECT id FROM blr_pair WHERE id = @id", ("@id", pairId)).Count > 0;
        }

        private static ApiMsg.GenericResp SetRecoveryOptions(SqliteConnection db, int pairId, BLRRecoveryOptions options)
        {
            options ??= new BLRRecoveryOptions();
            int changed = DbRows.Execute(db, "UPDATE blr_pair SET blrRecoveryOpts_powerOff = @powerOff, blrRecoveryOpts_tridentMount = @mount WHERE id = @id",
                ("@powerOff", options.powerOff), ("@mount", options.tridentMount), ("@id", pairId));
            return changed == 0 ? Error<ApiMsg.GenericResp>("Replication pair [" + pairId + "] not found") : new ApiMsg.GenericResp();
        }

        private void RegisterReplication()
        {
            On<AppMsg.GetVSAReplicationReq>(r =>
            {
                AppMsg.VSAReplicationInfo info = r.siteInfo ?? new AppMsg.VSAReplicationInfo();
                using SqliteConnection db = Db();
                var pairs = DbRows.Read<AppMsg.VSAReplicationInfo>(db,
                    "SELECT * FROM vsa_replication WHERE (@id = 0 OR replicationId = @id) AND (@task = 0 OR subTask_taskId = @task) " +
                    "AND (@subclient = 0 OR entity_subclientId = @subclient) AND (@instance = 0 OR entity_instanceId = @instance) ORDER BY replicationId",
                    ("@id", info.replicationId), ("@task", info.subTask?.taskId ?? 0), ("@subclient", info.entity?.subclientId ?? 0), ("@instance", info.entity?.instanceId ?? 0));
                foreach (var pair in pairs)
                {
                    pair.associatedJobs = DbRows.Read<AppMsg.LivesyncAssociatedJob>(db, "SELECT jobId, failureReason FROM replication_job WHERE replicationId = @id ORDER BY jobId", ("@id", pair.replicationId));
                }
                return new AppMsg.GetVSAReplicationResp { siteInfo = pairs };
            });

            On<AppMsg.SetVSAReplicationReq>(r =>
            {
                AppMsg.VSAReplicationInfo info = r.siteInfo ?? new AppMsg.VSAReplicationInfo();
                using SqliteConnection db = Db();
                return DbRows.Update(db, "vsa_replication", info, "replicationId", info.replicationId) == 0
                    ? Error<ApiMsg.GenericResp>("Replication pair [" + info.replicationId + "] not found") : new ApiMsg.GenericResp();
            });

            On<TMMsgMsg.DROrchestrationOption>(r =>
            {
                if (r.vmGuid != null)
                {
                    AppMsg.VMStatusInfo vm = FindVm(r.vmGuid, null, r.user?.userId ?? 0);
                    if (vm == null) return Error<TMMsgMsg.JobResp>("VM [" + r.vmGuid + "] not found");
                    if (r.operationType != TMMsgMsg.DROrchestrationType.dr_replication && r.operationType != TMMsgMsg.DROrchestrationType.dr_deep_replication)
                    {
                        using SqliteConnection vmDb = Db();
                        DbRows.Execute(vmDb, "UPDATE vsa_replication SET FailoverStatus = @state WHERE sourceGuid = @guid", ("@state", r.operationType), ("@guid", vm.strGUID));
                    }
                    return Jobs(StartJob(r.operationType.ToString(), vm.vmName, r.user?.userId ?? 0, "vm", vm.strGUID));
                }
                if (r.operationType != TMMsgMsg.DROrchestrationType.DrReverseOperationReplication)
                {
                    return Error<TMMsgMsg.JobResp>("Unsupported operation " + r.operationType);
                }
                using SqliteConnection db = Db();
                var jobIds = new List<int>();
                foreach (int replicationId in r.replicationIds ?? new List<int>())
                {
                    var pair = DbRows.Read<AppMsg.VSAReplicationInfo>(db, "SELECT replicationId, sourceName FROM vsa_replication WHERE replicationId = @id", ("@id", replicationId));
                    if (pair.Count == 0) return Error<TMMsgMsg.JobResp>("Replication pair [" + replicationId + "] not found");
                    // The destination becomes the source.
                    DbRows.Execute(db, "UPDATE vsa_replication SET sourceName = destinationName, destinationName = sourceName, sourceGuid = destinationGuid, destinationGuid = sourceGuid WHERE replicationId = @id", ("@id", replicationId));
                    jobIds.Add(StartJob("reverseReplication", pair[0].sourceName, r.user?.userId ?? 0));
                }
                return Jobs(jobIds.ToArray());
            });

            On<ApiMsg.GetReplicationGroupsReq>(r =>
            {
                using SqliteConnection db = Db();
                var groups = Groups(db, r.replicationGroupId);
                return r.replicationGroupId != 0 && groups.Count == 0
                    ? Error<ApiMsg.GetReplicationGroupsResp>("Replication group [" + r.replicationGroupId + "] not found") : new ApiMsg.GetReplicationGroupsResp { replicationGroups = groups };
            });

            On<ApiMsg.CreateReplicationGroupReq>(r =>
            {
                if (string.IsNullOrEmpty(r.replicationGroupName))
                {
                    return Error<ApiMsg.GetReplicationGroupsResp>("A replication group needs a name");
                }
                using SqliteConnection db = Db();
                var all = Groups(db, 0);
                var group = new ApiMsg.ReplicationGroup
                {
                    replicationGroupId = NextId(all.Select(g => g.replicationGroupId)), replicationGroupName = r.replicationGroupName,
                    type = TMMsgMsg.ReplicationType.VmReplication, applicationId = 106, appGroupId = r.appGroupId, taskId = NextId(all.Select(g => g.taskId)),
                    sourceClientId = r.sourceClientId, destinationClientId = r.destinationClientId, enabled = true, state = "Replicating"
                };
                DbRows.Insert(db, "replication_group", group);
                return new ApiMsg.GetReplicationGroupsResp { replicationGroups = new List<ApiMsg.ReplicationGroup> { group } };
            });

            On<ApiMsg.ModifyReplicationGroupReq>(r =>
            {
                using SqliteConnection db = Db();
                var change = new ApiMsg.ReplicationGroup { replicationGroupName = r.replicationGroupName, destinationClientId = r.destinationClientId };
                return DbRows.Update(db, "replication_group", change, "replicationGroupId", r.replicationGroupId) == 0
                    ? Error<ApiMsg.GetReplicationGroupsResp>("Replication group [" + r.replicationGroupId + "] not found") : new ApiMsg.GetReplicationGroupsResp { replicationGroups = Groups(db, r.replicationGroupId) };
            });

            On<ApiMsg.ReplicationGroupOperationReq>(r =>
            {
                using SqliteConnection db = Db();
                ApiMsg.ReplicationGroup group = Groups(db, r.replicationGroupId).FirstOrDefault(g => r.replicationGroupId != 0);
                if (group == null)
                {
                    return Error<TMMsgMsg.JobResp>("Replication group [" + r.replicationGroupId + "] not found");
                }
                var id = ("@id", (object)group.replicationGroupId);
                switch (r.opType)
                {
                    case ApiMsg.ReplicationGroupOpType.Enable:
                    case ApiMsg.ReplicationGroupOpType.Disable:
                        DbRows.Execute(db, "UPDATE replication_group SET enabled = @enabled WHERE replicationGroupId = @id", ("@enabled", r.opType == ApiMsg.ReplicationGroupOpType.Enable), id);
                        return Jobs();
                    case ApiMsg.ReplicationGroupOpType.Delete:
                        DbRows.Execute(db, "DELETE FROM vsa_replication WHERE replicationGroup_replicationGroupId = @id", id);
                        DbRows.Execute(db, "DELETE FROM blr_pair WHERE replicationGroup_replicationGroupId = @id", id);
                        DbRows.Execute(db, "DELETE FROM replication_group WHERE replicationGroupId = @id", id);
                        return Jobs();
                    case ApiMsg.ReplicationGroupOpType.Replicate:
                        return Jobs(StartJob("replicate", group.replicationGroupName, r.user?.userId ?? 0, "replicationGroup", group.replicationGroupId));
                    default:
                        // A failover action changes the group's state and its pairs' failover status.
                        DbRows.Execute(db, "UPDATE replication_group SET state = @state WHERE replicationGroupId = @id", ("@state", r.opType), id);
                        DbRows.Execute(db, "UPDATE vsa_replication SET FailoverStatus = @state WHERE replicationGroup_replicationGroupId = @id", ("@state", r.opType), id);
                        return Jobs(StartJob(r.opType.ToString(), group.replicationGroupName, r.user?.userId ?? 0, "replicationGroup", group.replicationGroupId));
                }
            });

            On<SetBlockReplicationInfoReq>(r =>
            {
                BlockReplicationInfo info = r.siteInfo ?? new BlockReplicationInfo();
                using SqliteConnection db = Db();
                return DbRows.Update(db, "blr_pair", info, "id", info.id) == 0 ? Error<ApiMsg.GenericResp>("Replication pair [" + info.id + "] not found") : new ApiMsg.GenericResp();
            });

            On<BLRDeletePairReq>(r =>
            {
                using SqliteConnection db = Db();
                return DbRows.Execute(db, "DELETE FROM blr_pair WHERE id = @id", ("@id", r.pairId)) == 0 ? Error<ApiMsg.GenericResp>("Replication pair [" + r.pairId + "] not found") : new ApiMsg.GenericResp();
            });

            On<BLRVMOpReq>(r =>
            {
                using SqliteConnection db = Db();
                var pair = DbRows.Read<BlockReplicationInfo>(db, "SELECT id, sourceName FROM blr_pair WHERE id = @id", ("@id", r.pairId));
                if (pair.Count == 0)
                {
                    return Error<TMMsgMsg.JobResp>("Replication pair [" + r.pairId + "] not found");
                }
                // Status 1: replicating, 2: suspended.
                DbRows.Execute(db, "UPDATE blr_pair SET status = @status WHERE id = @id", ("@status", r.opType == BLRVMOpType.BLR_SUSPEND ? 2 : 1), ("@id", r.pairId));
                return Jobs(StartJob(r.opType.ToString(), pair[0].sourceName, r.user?.userId ?? 0));
            });

            On<GetBlockReplicationBootInfoReq>(r =>
            {
                var boots = estate.blrBoots.Where(b => (r.pairId == 0 || b.pairId == r.pairId) && (r.bootType == 0 || b.bootType == r.bootType)).OrderByDescending(b => b.bootTime).ToList();
                return new GetBlockReplicationBootInfoResp { bootInfo = r.latest ? boots.Take(1).ToList() : boots };
            });

            On<SetBlockReplicationBootInfoReq>(r =>
            {
                using SqliteConnection db = Db();
                if (r.bootInfo == null || !BlrPairExists(db, r.bootInfo.pairId))
                {
                    return Error<ApiMsg.GenericResp>("Replication pair [" + r.bootInfo?.pairId + "] not found");
                }
                estate.blrBoots.RemoveAll(b => b.pairId == r.bootInfo.pairId && b.bootType == r.bootInfo.bootType && b.bootTime == r.bootInfo.bootTime);
                estate.blrBoots.Add(r.bootInfo);
                return new ApiMsg.GenericResp();
            });

            On<BLRUpdateRecoveryOptionsReq>(r =>
            {
                using SqliteConnection db = Db();
                return SetRecoveryOptions(db, r.pairId, r.blrRecoveryOpts);
            });

            On<TMMsgMsg.UpdateReplicationOverrideOptionsReq>(r =>
            {
                using SqliteConnection db = Db();
                return SetRecoveryOptions(db, r.pairId, r.recoveryOptions);
            });

            On<GetVmScaleInfoReq>(r =>
            {
                var scales = estate.vmScales.Where(s => s.subclientId == r.subclientId && Same(s.vmUuid, r.vmUuid) && s.destProxyClientId == r.destProxyClientId).ToList();
                return scales.Count == 0 ? Error<GetVmScaleInfoResp>("No scale information for VM [" + r.vmUuid + "]") : new GetVmScaleInfoResp { vmScale = scales };
            });

            On<GetReplicationStatisticsReq>(r =>
            {
                var statistics = estate.statistics.Where(s => s.pairId == r.pairId).ToList();
                return statistics.Count == 0 ? Error<GetReplicationStatisticsResp>("Replication pair [" + r.pairId + "] not found") : new GetReplicationStatisticsResp { statistics = statistics };
            });

            On<GetEligibleBLRClientsReq>(r => new GetEligibleBLRClientsResp { clients = estate.blrClients });

            On<EVGuiMsg.RPStoreLibraryReq>(r =>
            {
                EVGuiMsg.RPStore store = r.store ?? new EVGuiMsg.RPStore();
                if (r.operation == EVGuiMsg.RPStoreOperation.CREATE)
                {
                    if (string.IsNullOrEmpty(store.storeName)) return Error<EVGuiMsg.RPStoreLibraryResp>("A recovery point store needs a name");
                    store.storeId = NextId(estate.rpStores.Select(s => s.storeId));
                    estate.rpStores.Add(store);
                }
                else if (estate.rpStores.RemoveAll(s => s.storeId == store.storeId) == 0)
                {
                    return Error<EVGuiMsg.RPStoreLibraryResp>("Recovery point store [" + store.storeId + "] not found");
                }
                return new EVGuiMsg.RPStoreLibraryResp { stores = estate.rpStores };
            });

            On<EVGuiMsg.SetBlockLevelReplicationRequest>(r =>
            {
                if (string.IsNullOrEmpty(r.replicationGroupName) || r.source == null || r.destination == null || r.volumes == null)
                {
                    return Error<EVGuiMsg.SetBlockLevelReplicationResponse>("A continuous replication group needs a name, a source, a destination and volumes");
                }
                using SqliteConnection db = Db();
                var all = Groups(db, 0);
                var subclient = DbRows.Read<CvEntitiesMsg.SubClientEntity>(db, "SELECT * FROM subclient WHERE subclientId = @id", ("@id", r.appGroupId)).FirstOrDefault();
                var group = new ApiMsg.ReplicationGroup
                {
                    replicationGroupId = NextId(all.Select(g => g.replicationGroupId)), replicationGroupName = r.replicationGroupName,
                    type = TMMsgMsg.ReplicationType.OtherReplication, applicationId = subclient?.applicationId ?? 0, appGroupId = r.appGroupId,
                    taskId = NextId(all.Select(g => g.taskId)), sourceClientId = r.source.clientId, destinationClientId = r.destination.clientId, enabled = true, state = "Replicating"
                };
                DbRows.Insert(db, "replication_group", group);
                var pairIds = new List<int>();
                foreach (string volume in r.volumes)
                {
                    int pairId = NextId(DbRows.Read<BlockReplicationInfo>(db, "SELECT id FROM blr_pair").Select(p => p.id));
                    DbRows.Insert(db, "blr_pair", new BlockReplicationInfo
                    {
                        id = pairId, entity = subclient, srcClientId = r.source.clientId, sourceName = r.source.clientName + ":" + volume,
                        destClientId = r.destination.clientId, destinationName = r.destination.clientName + ":" + volume, status = 1,
                        replicationGroup = new CvEntitiesMsg.ReplicationGroupEntity { replicationGroupId = group.replicationGroupId, replicationGroupName = group.replicationGroupName }
                    });
                    pairIds.Add(pairId);
                }
                return new EVGuiMsg.SetBlockLevelReplicationResponse { replicationGroupId = group.replicationGroupId, pairIds = pairIds };
            });

            On<AppMsg.SQLDatabaseOperationReq>(r =>
            {
                using SqliteConnection db = Db();
                var pair = DbRows.Read<AppMsg.LiveSyncReplicationInfo>(db, "SELECT * FROM livesync_pair WHERE replicationId = @id", ("@id", r.replicationId)).FirstOrDefault();
                if (pair == null || pair.source?.applicationId != 33 || !Same(r.action, "online"))
                {
                    return Error<TMMsgMsg.JobResp>("No SQL replication [" + r.replicationId + "] to bring " + r.action);
                }
                DbRows.Execute(db, "UPDATE livesync_pair SET failoverStatus = 'Online' WHERE replicationId = @id", ("@id", r.replicationId));
                return Jobs(StartJob("sqlOnline", pair.destination?.instanceName ?? pair.destinationName, 0));
            });
        }
    }
}
