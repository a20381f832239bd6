/*
 * Request and reply shapes for browsing a hypervisor's inventory, managing recovery point stores
 * and creating a continuous replication group from source volumes. Each reply derives from
 * ProcessingInfoBase and returns lists or ids.
 */
using System.Collections.Generic;
using XmlManagedMsg;

namespace EVGuiMsg
{
    /// <summary>
    /// browseTreeReq is 0 and is the value an unset requestType holds.
    /// </summary>
    public enum VMBrowseReqType { browseTreeReq, browseTreeDefaultReq, browseTreeExtendedReq, browseByUViewName, browseHost }

    /// <summary>An item of a hypervisor's inventory tree (a host, datastore, network or VM) under its parent.</summary>
    public class VMBrowseEntity { public string name; public string type; public string parent; public string project; }

    public class VMBrowseReq
    {
        public int pseudoClientId; public VMBrowseReqType requestType;
        public string entityName, browseHost, server, filter;
        /// <summary>
        /// VSVendor gives several names to the same numbers, so vmWare and vsVMware are one value
        /// here.
        /// </summary>
        public CommonMsg.VSVendor vendor;
        public CommonMsg.UserPassword credentials;
        public bool includeVMs; public int proxyId;
        public int sortDirection;
    }

    public class VMBrowseResp : ProcessingInfoBase { public List<VMBrowseEntity> entities; }

    public class RPStore { public int storeId; public string storeName; public string path; public int clientId; public int sizeGB; }

    /// <summary>
    /// CREATE is 0, so a request without an operation reads as CREATE.
    /// </summary>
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
