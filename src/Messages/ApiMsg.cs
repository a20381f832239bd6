using System.Collections.Generic;
using XmlManagedMsg;

namespace ApiMsg
{
    public class GenericResp : ProcessingInfoBase { }

    public class VMLiveMountReq { public string policyName; }

    public enum VCDContentOperation { ADD, REMOVE }

    public class VCDMetadataEntry { public string key; public string value; }

    /// <summary>An item of a vCloud Director client's content (a vApp, a template or a catalog).</summary>
    public class VCDContent { public int clientId; public string name; public string type; public List<VCDMetadataEntry> metadata; }

    public class VCloudDirectorContentManageRequest { public int clientId; public VCDContentOperation operation; public List<VCDContent> content; }

    public class VCloudDirectorContentManageResponse : ProcessingInfoBase { public List<VCDContent> content; }

    public class VCDMetadata { public int clientId; public string name; public List<VCDMetadataEntry> metadata; }
}
