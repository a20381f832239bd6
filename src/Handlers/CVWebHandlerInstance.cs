namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Instances (the virtualization instances of hypervisor clients) on the CommServe.
    /// </summary>
    public class CVWebHandlerInstance
    {
        public object GetAllInstances(AppMsg.Associations association, int userId, int localeId, int propertyLevel)
        {
            var req = new AppMsg.GetInstancePropertiesRequest { user = new CvEntitiesMsg.UserEntity { userId = userId }, association = association, propertyLevel = propertyLevel };
            return CVWebUtil.Send<AppMsg.GetInstancePropertiesResponse>(req);
        }
    }
}
