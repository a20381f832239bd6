/*
 * Sends client requests to the CommServe through CVWebUtil.Send. Before a client is created, the
 * hypervisor credential's password is replaced in the request object itself by its encrypted form,
 * so the caller's request is changed.
 */
namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Clients (hypervisors among them) on the CommServe.
    /// </summary>
    public class CVClient
    {
        /// <summary>Creates the client; a hypervisor's password leaves encrypted.</summary>
        public AppMsg.CreatePseudoClientResponse CreateClient(AppMsg.CreatePseudoClientRequest request)
        {
            AppMsg.VirtualServerInstance instance = request.clientInfo?.virtualServerClientProperties?.virtualServerInstanceInfo;
            // VMware's virtualCenter credentials win over Hyper-V's when both are set; with
            // neither, the request goes out unchanged.
            CommonMsg.UserPassword credentials = instance?.vmwareVendor?.virtualCenter ?? instance?.hyperV?.credentials;
            if (credentials != null) credentials.password = Encrypt(credentials.password);
            return CVWebUtil.Send<AppMsg.CreatePseudoClientResponse>(request);
        }

        internal static string Encrypt(string password)
        {
            string encrypted = null;
            // A null password stays null. Each call makes a new CVPasswordCppSharp that encrypts
            // the UTF-16 bytes under that class's one process-wide key, so the same password gives
            // different text each time.
            if (password != null) new AppMgrCppSharp.CVPasswordCppSharp().encryptStrong(password, ref encrypted);
            return encrypted;
        }

        public ApiMsg.GenericResp AssociateVMToPlan(AppMsg.AssociateVMToPlanRequest request) => CVWebUtil.Send<ApiMsg.GenericResp>(request);

        public ApiMsg.GenericResp DeleteClientEx(AppMsg.Associations association, int userId, int localeId, bool forceDelete)
        {
            var req = new AppMsg.DeleteClientRequest { user = new CvEntitiesMsg.UserEntity { userId = userId }, association = association, forceDelete = forceDelete };
            return CVWebUtil.Send<ApiMsg.GenericResp>(req);
        }
    }
}
