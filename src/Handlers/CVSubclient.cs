namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Subclients (VM groups) and their properties, from the CommServe.
    /// </summary>
    public class CVSubclient
    {
        public AppMsg.GetSubClientPropertiesResponse GetSubclientProperties(AppMsg.Associations association, int userId, int localeId)
        {
            var req = new AppMsg.GetSubClientPropertiesRequest { association = association, user = new CvEntitiesMsg.UserEntity { userId = userId } };
            return CVWebUtil.Send<AppMsg.GetSubClientPropertiesResponse>(req);
        }
    }
}
