/*
 * Reads and changes the CommServe SQLite database behind the replication, VM and access node
 * endpoints. Three interfaces split the queries among contexts that Program.cs registers as
 * singletons. Each context derives from CVDbContextBase, keeps only the connection string and
 * opens its own connection per call, closed by using when the method returns. Queries go through
 * DbRows with named parameters, and most filters read (@p = 0 OR column = @p), so 0, or -1,
 * 'systemId', 'ostype_Unknown' or 'statusAny' where stated, matches every row. Missing rows raise
 * CVDBException, whose ErrorData the middleware in Program.cs writes out as the reply.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace GALLANIX.WebServer.Services
{
    /// <summary>A database error; ErrorData is the reply to give the caller.</summary>
    public class CVDBException : Exception
    {
        /// <summary>
        /// When non-null, the middleware writes it as JSON with status 500; when null, it writes
        /// Message as plain text.
        /// </summary>
        public object ErrorData { get; }

        public CVDBException(string message, object errorData = null) : base(message)
        {
            ErrorData = errorData;
        }

        public static CVDBException NotFound(string message)
        {
            // The GenericResp becomes the JSON body, so the caller gets errorCode 2 with the same
            // text as Message.
            return new CVDBException(message, new ApiMsg.GenericResp { errorCode = 2, errorMessage = message });
        }
    }

    /// <summary>
    /// CVIDAEntityDbContext implements this across two partial class parts.
    /// </summary>
    public interface ICVIDAEntityDbContext
    {
        int GetApplicationId(int subclientId);
        AppMsg.LiveSyncReplicationResp GetLiveSyncReplicationMonitors(AppMsg.LiveSyncReplicationReq req);
        BlockReplicationMsg.GetBlockReplicationInfoResp GetContinousReplicationMonitors(BlockReplicationMsg.GetBlockReplicationInfoReq req);
        ApiMsg.GenericResp UpdateStreamingReplicationMonitors(AppMsg.SetVSAReplicationReq req, int userId, int localeId);
        ApiMsg.GenericResp DeleteStreamingReplicationMonitors(AppMsg.DeleteVSAReplicationReq req, int userId, int localeId);
        ApiMsg.GetReplicationGroupsResp GetReplicationGroups(int userId, int localeId, int applicationId, int appGroupId);
        (AppMsg.VMStatusInfoResp, bool) GetVMStatusInfo(string guid, int userId, int localeId);
        (AppMsg.VMStatusInfoResp, bool) GetVMStatusInfo(long fromTime, long toTime, AppMsg.VmStatusEnum status, string orderBy, Tuple<int, int> paging, int companyId, int userId, int localeId);
        TMMsgMsg.GetClientsForPackage GetVSAClientsList(CommonMsg.VSVendor vendor, TMMsgMsg.InstallOSType platform, int userId, int localeId);
        List<int> ClientsWithInstalledPackages(IList<ICollection<int>> packageGroups);
        TMMsgMsg.GetClientsForPackage GetTenantClientsForAdminAccount(int instanceId);
        ApiMsg.GetVSAClientsAndClientGroups GetVSAClientsAndClientGroups(CommonMsg.VSVendor vendor, TMMsgMsg.InstallOSType platform, int userId, int localeId);
    }

    public interface ICVReplicationDbContext
    {
        /// <summary>
        /// The out values are set on every path, an unknown group included.
        /// </summary>
        int[] getReplicationGroupAssocId(int replicationGroupId, out TMMsgMsg.ReplicationType replicationType, out string taskId);
    }

    public interface IVirtualizationDbContext
    {
        ApiMsg.GetArrayReplicationEntitiesResp GetArrayReplicationEntities(ApiMsg.GetArrayReplicationEntities req);
    }

    /// <summary>Reads the CommServe database given by the connection string.</summary>
    public abstract class CVDbContextBase
    {
        /// <summary>
        /// Only the string is kept; no connection outlives the call that opened it.
        /// </summary>
        private readonly string connectionString;

        protected CVDbContextBase(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Every caller wraps the result in using, so each method gets and closes its own
        /// connection.
        /// </summary>
        protected SqliteConnection Open() => DbRows.Open(connectionString);
    }

    public partial class CVIDAEntityDbContext : CVDbContextBase, ICVIDAEntityDbContext
    {
        public CVIDAEntityDbContext(string connectionString) : base(connectionString) { }

        public int GetApplicationId(int subclientId)
        {
            using SqliteConnection connection = Open();
            // One column is read into SubClientEntity; if several rows match, the first is used.
            List<CvEntitiesMsg.SubClientEntity> rows = DbRows.Read<CvEntitiesMsg.SubClientEntity>(connection, "SELECT applicationId FROM subclient WHERE subclientId = @id", ("@id", subclientId));
            if (rows.Count == 0)
            {
                // An unknown subclient throws rather than returning 0.
                throw CVDBException.NotFound("Subclient [" + subclientId + "] not found");
            }
            return rows[0].applicationId;
        }

        /// <summary>The LiveSync pairs, filtered by the request's replication, task, application and instance ids (0: any).</summary>
        public AppMsg.LiveSyncReplicationResp GetLiveSyncReplicationMonitors(AppMsg.LiveSyncReplicationReq req)
        {
            // With no siteInfo, all ids are 0 and every pair is returned.
            AppMsg.LiveSyncReplicationInfo info = req.siteInfo ?? new AppMsg.LiveSyncReplicationInfo();
            using SqliteConnection connection = Open();
            // A null subTask or source counts as 0. For example, replicationId 5 with the other
            // filters at 0 gives only pair 5.
            List<AppMsg.LiveSyncReplicationInfo> pairs = DbRows.Read<AppMsg.LiveSyncReplicationInfo>(connection,
                "SELECT * FROM livesync_pair WHERE (@id = 0 OR replicationId = @id) AND (@task = 0 OR subTask_taskId = @task) " +
                "AND (@app = 0 OR source_applicationId = @app) AND (@instance = 0 OR source_instanceId = @instance) ORDER BY replicationId",
                ("@id", info.replicationId), ("@task", info.subTask?.taskId ?? 0), ("@app", info.source?.applicationId ?? 0), ("@instance", info.source?.instanceId ?? 0));
            foreach (AppMsg.LiveSyncReplicationInfo pair in pairs)
            {
                // Each pair's jobs come from a further query on the same connection, ordered by
                // jobId.
                pair.associatedJobs = DbRows.Read<AppMsg.LivesyncAssociatedJob>(connection, "SELECT jobId, failureReason FROM replication_job WHERE replicationId = @id ORDER BY jobId", ("@id", pair.replicationId));
            }
            return new AppMsg.LiveSyncReplicationResp { siteInfo = pairs };
        }

        /// <summary>The block replication pairs, filtered by pair id and subclient id (0: any).</summary>
        public BlockReplicationMsg.GetBlockReplicationInfoResp GetContinousReplicationMonitors(BlockReplicationMsg.GetBlockReplicationInfoReq req)
        {
            BlockReplicationMsg.BlockReplicationInfo info = req.siteInfo ?? new BlockReplicationMsg.BlockReplicationInfo();
            using SqliteConnection connection = Open();
            // entity_subclientId is matched against siteInfo.entity.subclientId, with a null
            // entity counting as 0. Unlike the LiveSync query, no jobs are attached to these
            // pairs.
            return new BlockReplicationMsg.GetBlockReplicationInfoResp
            {
                siteInfo = DbRows.Read<BlockReplicationMsg.BlockReplicationInfo>(connection,
                    "SELECT * FROM blr_pair WHERE (@id = 0 OR id = @id) AND (@subclient = 0 OR entity_subclientId = @subclient) ORDER BY id",
                    ("@id", info.id), ("@subclient", info.entity?.subclientId ?? 0))
            };
        }

        /// <summary>Sets the members given in the request on the VM replication pair.</summary>
        public ApiMsg.GenericResp UpdateStreamingReplicationMonitors(AppMsg.SetVSAReplicationReq req, int userId, int localeId)
        {
            // Even a null request goes on, with replicationId 0, and ends in NotFound unless a row
            // has that id.
            AppMsg.VSAReplicationInfo info = req?.siteInfo ?? new AppMsg.VSAReplicationInfo();
            using SqliteConnection connection = Open();
            // The result is taken as the number of rows changed, so 0 means no pair has that
            // replicationId.
            if (DbRows.Update(connection, "vsa_replication", info, "replicationId", info.replicationId) == 0)
            {
                throw CVDBException.NotFound("Replication pair [" + info.replicationId + "] not found");
            }
            return new ApiMsg.GenericResp();
        }

        /// <summary>Removes the streaming pair (a VM replication or a LiveSync pair) and its jobs.</summary>
        public ApiMsg.GenericResp DeleteStreamingReplicationMonitors(AppMsg.DeleteVSAReplicationReq req, int userId, int localeId)
        {
            int replicationId = req.siteInfo?.replicationId ?? 0;
            using SqliteConnection connection = Open();
            // The id is removed from both tables and the counts are added, so a pair found in
            // either table is enough.
            int removed = DbRows.Execute(connection, "DELETE FROM vsa_replication WHERE replicationId = @id", ("@id", replicationId))
                + DbRows.Execute(connection, "DELETE FROM livesync_pair WHERE replicationId = @id", ("@id", replicationId));
            if (removed == 0)
            {
                throw CVDBException.NotFound("Replication pair [" + replicationId + "] not found");
            }
            // Reached only after a pair row was removed, so an unknown id leaves replication_job
            // as it was.
            DbRows.Execute(connection, "DELETE FROM replication_job WHERE replicationId = @id", ("@id", replicationId));
            return new ApiMsg.GenericResp();
        }

        /// <summary>
        /// 0 for applicationId or appGroupId matches every group.
        /// </summary>
        public ApiMsg.GetReplicationGroupsResp GetReplicationGroups(int userId, int localeId, int applicationId, int appGroupId)
        {
            using SqliteConnection connection = Open();
            return new ApiMsg.GetReplicationGroupsResp
            {
                replicationGroups = DbRows.Read<ApiMsg.ReplicationGroup>(connection,
                    "SELECT * FROM replication_group WHERE (@app = 0 OR applicationId = @app) AND (@group = 0 OR appGroupId = @group) ORDER BY replicationGroupId",
                    ("@app", applicationId), ("@group", appGroupId))
            };
        }
    }

    public partial class CVIDAEntityDbContext
    {
        // The column order fixes the positions that an ORDER BY by column number refers to:
        // 3 vmName, 4 vmStatus, 5 lastBackupTime, 6 vendor (AppMsg.VMInfoColumn + 2).
        private const string VmColumns = "SELECT vm.strGUID, vm.clientId, vm.vmName, vm.vmStatus, vm.lastBackupTime, vm.vendor, vm.pseudoClientId, vm.vmGroupId, vm.companyId, vm.isDeleted, vm.backupValidationEnabled " +
            "FROM vm JOIN vm_user ON vm_user.strGUID = vm.strGUID AND vm_user.userId = @user ";

        /// <summary>The VM with the guid, where the user may see it.</summary>
        public (AppMsg.VMStatusInfoResp, bool) GetVMStatusInfo(string guid, int userId, int localeId)
        {
            using SqliteConnection connection = Open();
            // The join with vm_user keeps only VMs listed for the user, so an unknown or unseen
            // guid gives an empty list, not an error.
            var vms = DbRows.Read<AppMsg.VMStatusInfo>(connection, VmColumns + "WHERE vm.strGUID = @guid", ("@user", userId), ("@guid", guid));
            // Both overloads return true as the second value.
            return (new AppMsg.VMStatusInfoResp { vmStatusInfoList = vms }, true);
        }

        /// <summary>
        /// The user's VMs with the status (statusAny: all), backed up in the time range (toTime 0: any)
        /// and of the company (-1: any), ordered by the column numbers given and paged (page, size).
        /// </summary>
        public (AppMsg.VMStatusInfoResp, bool) GetVMStatusInfo(long fromTime, long toTime, AppMsg.VmStatusEnum status, string orderBy, Tuple<int, int> paging, int companyId, int userId, int localeId)
        {
            using SqliteConnection connection = Open();
            // orderBy is spliced in as text, so it must be valid in this SELECT; for example, "4,
            // 3" sorts by vmStatus then vmName. BETWEEN includes both ends of the time range, and
            // status must bind as its name for 'statusAny' to match all.
            string sql = VmColumns + "WHERE (@status = 'statusAny' OR vm.vmStatus = @status) AND (@to = 0 OR vm.lastBackupTime BETWEEN @from AND @to) " +
                "AND (@company = -1 OR vm.companyId = @company)" + (string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + orderBy) + " LIMIT @size OFFSET @offset";
            // paging must not be null. Item1 is a page index from 0, so (2, 50) gives LIMIT 50
            // OFFSET 100.
            var vms = DbRows.Read<AppMsg.VMStatusInfo>(connection, sql, ("@user", userId), ("@status", status), ("@from", fromTime), ("@to", toTime),
                ("@company", companyId), ("@size", paging.Item2), ("@offset", paging.Item1 * paging.Item2));
            return (new AppMsg.VMStatusInfoResp { vmStatusInfoList = vms }, true);
        }

        /// <summary>
        /// Both tests compare text. The vendor must arrive as 'systemId' or as its number in text,
        /// and ostype_Unknown matches any platform.
        /// </summary>
        private const string AccessNodes = "SELECT DISTINCT clientId, clientName, hostName FROM access_node WHERE (@vendor = 'systemId' OR vendor = @vendor) AND (@platform = 'ostype_Unknown' OR osType = @platform)";

        /// <summary>The access nodes for the vendor (systemId: any) and platform (unknown: any); an empty list where none is found.</summary>
        public TMMsgMsg.GetClientsForPackage GetVSAClientsList(CommonMsg.VSVendor vendor, TMMsgMsg.InstallOSType platform, int userId, int localeId)
        {
            using SqliteConnection connection = Open();
            // Aliases share numbers, so hyperV and vsHyperV both give "2", and vsNone gives "0".
            // No match returns an empty list, which isclientsSet reads as unset.
            var clients = DbRows.Read<CvEntitiesMsg.ClientEntity>(connection, AccessNodes + " ORDER BY clientId", ("@vendor", vendor == CommonMsg.VSVendor.systemId ? "systemId" : ((int)vendor).ToString()), ("@platform", platform));
            return new TMMsgMsg.GetClientsForPackage { vendor = vendor, clients = clients };
        }

        /// <summary>The clients that have every package of at least one of the groups.</summary>
        public List<int> ClientsWithInstalledPackages(IList<ICollection<int>> packageGroups)
        {
            using SqliteConnection connection = Open();
            var clients = new List<int>();
            foreach (ICollection<int> group in packageGroups)
            {
                // Each group gets @count (its id count) and then @p0, @p1 and so on for the ids.
                // For example, {10, 20} gives IN (@p0, @p1) and HAVING ... = 2, which picks a
                // client that has both packages.
                var ids = new List<int>(group);
                var parameters = new List<(string, object)> { ("@count", ids.Count) };
                for (int i = 0; i < ids.Count; i++) parameters.Add(("@p" + i, ids[i]));
                // GetRange(1, ...) skips @count at index 0 to list only the id names. An empty
                // group gives IN (), which SQLite matches to nothing. A repeated id raises @count
                // above the distinct ids, so that group matches no client.
                string sql = "SELECT clientId FROM client_package WHERE packageId IN (" + string.Join(", ", parameters.GetRange(1, ids.Count).ConvertAll(p => p.Item1)) +
                    ") GROUP BY clientId HAVING COUNT(DISTINCT packageId) = @count";
                // A client that meets several groups is added once per group, in group order.
                clients.AddRange(DbRows.Read<CvEntitiesMsg.ClientEntity>(connection, sql, parameters.ToArray()).ConvertAll(c => c.clientId));
            }
            return clients;
        }

        /// <summary>The access nodes of the company that owns the hypervisor instance.</summary>
        public TMMsgMsg.GetClientsForPackage GetTenantClientsForAdminAccount(int instanceId)
        {
            using SqliteConnection connection = Open();
            // An unknown instance makes the subquery NULL, which equals no companyId, so the list
            // comes back empty.
            return new TMMsgMsg.GetClientsForPackage
            {
                vendor = CommonMsg.VSVendor.systemId,
                clients = DbRows.Read<CvEntitiesMsg.ClientEntity>(connection, "SELECT DISTINCT clientId, clientName, hostName FROM access_node " +
                    "WHERE companyId = (SELECT companyId FROM vs_instance WHERE instanceId = @id) ORDER BY clientId", ("@id", instanceId))
            };
        }

        /// <summary>The access nodes for the vendor and platform, and the client groups they belong to.</summary>
        public ApiMsg.GetVSAClientsAndClientGroups GetVSAClientsAndClientGroups(CommonMsg.VSVendor vendor, TMMsgMsg.InstallOSType platform, int userId, int localeId)
        {
            using SqliteConnection connection = Open();
            // One parameter array serves both queries, with the vendor converted as in
            // GetVSAClientsList.
            var parameters = new (string, object)[] { ("@vendor", vendor == CommonMsg.VSVendor.systemId ? "systemId" : ((int)vendor).ToString()), ("@platform", platform) };
            // The group query reuses AccessNodes with its select list cut to clientId. The Replace
            // needs that exact text, so changing the columns in AccessNodes breaks this query.
            return new ApiMsg.GetVSAClientsAndClientGroups
            {
                clients = DbRows.Read<CvEntitiesMsg.ClientEntity>(connection, AccessNodes + " ORDER BY clientId", parameters),
                clientGroups = DbRows.Read<CvEntitiesMsg.ClientGroupEntity>(connection, "SELECT DISTINCT clientGroupId, clientGroupName FROM client_group WHERE clientId IN (" + AccessNodes.Replace("DISTINCT clientId, clientName, hostName", "clientId") + ") ORDER BY clientGroupId", parameters)
            };
        }
    }

    public class CVReplicationDbContext : CVDbContextBase, ICVReplicationDbContext
    {
        public CVReplicationDbContext(string connectionString) : base(connectionString) { }

        /// <summary>
        /// The group's task id and group id, its type, and its task id as text ("" without a task).
        /// An unknown group has no ids and the type None.
        /// </summary>
        public int[] getReplicationGroupAssocId(int replicationGroupId, out TMMsgMsg.ReplicationType replicationType, out string taskId)
        {
            using SqliteConnection connection = Open();
            List<ApiMsg.ReplicationGroup> groups = DbRows.Read<ApiMsg.ReplicationGroup>(connection,
                "SELECT replicationGroupId, type, taskId FROM replication_group WHERE replicationGroupId = @id", ("@id", replicationGroupId));
            // Only the first row counts if several match.
            ApiMsg.ReplicationGroup group = groups.Count > 0 ? groups[0] : null;
            replicationType = group?.type ?? TMMsgMsg.ReplicationType.None;
            // A task id of 0 gives "" here, yet 0 still appears in the returned array.
            taskId = group != null && group.taskId != 0 ? group.taskId.ToString() : "";
            // For example, group 7 with task 42 gives [42, 7] and "42". An unknown group gives an
            // empty array, type None and "".
            return group == null ? new int[0] : new[] { group.taskId, group.replicationGroupId };
        }
    }

    public class VirtualizationDbContext : CVDbContextBase, IVirtualizationDbContext
    {
        public VirtualizationDbContext(string connectionString) : base(connectionString) { }

        /// <summary>The array replication entities, filtered by copy, subclient and client id (0: any).</summary>
        public ApiMsg.GetArrayReplicationEntitiesResp GetArrayReplicationEntities(ApiMsg.GetArrayReplicationEntities req)
        {
            using SqliteConnection connection = Open();
            // A null subclient or source counts as 0, matching any; req itself must not be null.
            return new ApiMsg.GetArrayReplicationEntitiesResp
            {
                entities = DbRows.Read<ApiMsg.ArrayReplicationEntity>(connection,
                    "SELECT * FROM array_replication WHERE (@copy = 0 OR copyId = @copy) AND (@subclient = 0 OR subclientId = @subclient) AND (@client = 0 OR clientId = @client) ORDER BY id",
                    ("@copy", req.copyId), ("@subclient", req.subclient?.subclientId ?? 0), ("@client", req.source?.clientId ?? 0))
            };
        }
    }
}
