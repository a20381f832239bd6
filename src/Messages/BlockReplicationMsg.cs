/*
 * Request and reply shapes for continuous (block level) replication. They cover reading, setting
 * and deleting pairs, suspend, resume and resync, recovery options, boot records, VM sizing,
 * statistics and the clients eligible for it. Replies derive from ProcessingInfoBase and carry
 * their results as lists. CVIDAEntityDbContext.GetContinousReplicationMonitors fills
 * GetBlockReplicationInfoResp from blr_pair rows and uses the request's siteInfo only as a filter.
 */
using System.Collections.Generic;
using XmlManagedMsg;

namespace BlockReplicationMsg
{
    public class BLRRecoveryOptions { public bool powerOff; public bool tridentMount; }

    /// <summary>A continuous (block level) replication pair.</summary>
    public class BlockReplicationInfo
    {
        public int id;
        public CvEntitiesMsg.SubClientEntity entity;
        public int srcClientId, destClientId, status, lagTime, permanentBootStatus;
        public string sourceName, destinationName, eventMessage, permanentBootStatusMessage;
        public CvEntitiesMsg.ReplicationGroupEntity replicationGroup;
        public BLRRecoveryOptions blrRecoveryOpts;
        public CvEntitiesMsg.ProcessingInstructionInfo processinginstructioninfo;
        /// <summary>
        /// True for any non-null eventMessage, an empty string included.
        /// </summary>
        public bool iseventMessageSet => eventMessage != null;
    }

    /// <summary>
    /// A null siteInfo, or one whose id and entity.subclientId are 0, lists every pair; a non-zero
    /// value narrows the rows to that pair or subclient.
    /// </summary>
    public class GetBlockReplicationInfoReq { public uint localeID; public BlockReplicationInfo siteInfo; }

    public class GetBlockReplicationInfoResp : ProcessingInfoBase { public List<BlockReplicationInfo> siteInfo; }

    public class SetBlockReplicationInfoReq { public BlockReplicationInfo siteInfo; }

    public class BLRDeletePairReq { public int pairId; }

    /// <summary>
    /// An unset opType is BLR_SUSPEND, the member with value 0. Under the JSON settings in
    /// Program.cs members go out by name, so renaming one changes what clients see.
    /// </summary>
    public enum BLRVMOpType { BLR_SUSPEND, BLR_RESUME, BLR_RESYNC }

    public class BLRVMOpReq { public CvEntitiesMsg.UserEntity user; public int pairId; public BLRVMOpType opType; }

    public class BLRUpdateRecoveryOptionsReq { public int pairId; public BLRRecoveryOptions blrRecoveryOpts; }

    public class BLRBootInfo { public int pairId; public int bootType; public long bootTime; public string vmName; public int status; }

    public class GetBlockReplicationBootInfoReq { public int pairId; public int bootType; public bool latest; }

    public class GetBlockReplicationBootInfoResp : ProcessingInfoBase { public List<BLRBootInfo> bootInfo; }

    public class SetBlockReplicationBootInfoReq { public BLRBootInfo bootInfo; }

    public class VmScaleInfo { public int subclientId; public string vmUuid; public int destProxyClientId; public int cpuCount; public int memoryMB; }

    public class GetVmScaleInfoReq { public int subclientId; public string vmUuid; public int destProxyClientId; }

    public class GetVmScaleInfoResp : ProcessingInfoBase { public List<VmScaleInfo> vmScale; }

    public class ReplicationStatistics { public int pairId; public long bytesTransferred; public int throughputMBps; public int lagTime; }

    public class GetReplicationStatisticsReq { public int pairId; }

    public class GetReplicationStatisticsResp : ProcessingInfoBase { public List<ReplicationStatistics> statistics; }

    public class GetEligibleBLRClientsReq { public int userId; }

    public class GetEligibleBLRClientsResp : ProcessingInfoBase { public List<CvEntitiesMsg.ClientEntity> clients; }
}
