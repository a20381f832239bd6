using System.Collections.Generic;
using XmlManagedMsg;

namespace AppMsg
{
    /// <summary>A signed-in session, found by its token.</summary>
    public class SessionInfo { public string token; public string sessionId; public int userId; public string userName; public int localeId; }

    public class GetSessionInfoReq { public string token; }

    public class GetSessionInfoResp : ProcessingInfoBase { public SessionInfo session; }

    public enum VmStatusEnum { statusAny, statusOn, statusOff }

    public class VMStatusInfo
    {
        public string strGUID; public string vmName;
        public CommonMsg.VSVendor vendor;
        public int clientId; public int vmGroupId;
        public VmStatusEnum vmStatus;
        public bool backupValidationEnabled;
        public List<int> userIds;
        public List<IdaMsg.VMLiveMount> activeMounts;
    }

    public class VMStatusInfoReq { public CvEntitiesMsg.UserEntity user; public string vmGuid; }

    public class VMStatusInfoResp : ProcessingInfoBase { public List<VMStatusInfo> vmStatusInfoList; }

    public class Associations { public List<CvEntitiesMsg.SubClientEntity> entity; }

    public class SubClientInfo { public CvEntitiesMsg.SubClientEntity subClientEntity; public bool backupValidationEnabled; }

    public class GetSubClientPropertiesRequest { public CvEntitiesMsg.UserEntity user; public Associations association; }

    public class GetSubClientPropertiesResponse : ProcessingInfoBase { public List<SubClientInfo> subClientProperties; }

    public class SetImpersonationCredentialsReq { public string login; public string password; }
}
