using System.Collections.Generic;
using XmlManagedMsg;

namespace EVGuiMsg
{
    public class RPStore { public int storeId; public string storeName; public string path; public int clientId; public int sizeGB; }

    public enum RPStoreOperation { CREATE, DELETE }

    public class RPStoreLibraryReq { public RPStoreOperation operation; public RPStore store; }

    public class RPStoreLibraryResp : ProcessingInfoBase { public List<RPStore> stores; }

    /// <summary>Creates a continuous replication group with a pair for each source volume.</summary>
    public class SetBlockLevelReplicationRequest
    {
        public string replicationGroupName;
        public int appGroupId;
        public CvEntitiesMsg.ClientEntity source, destination;
        public List<string> volumes;
    }

    public class SetBlockLevelReplicationResponse : ProcessingInfoBase { public int replicationGroupId; public List<int> pairIds; }
}
