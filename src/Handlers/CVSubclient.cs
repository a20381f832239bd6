using System;
using System.Collections.Generic;
using System.Linq;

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

        /// <summary>The subclients of the request's client that match the entity-cache filters; an empty list where it has none.</summary>
        public AppMsg.GetSubClientPropertiesResponse GetAllSubclientsForClient(AppMsg.GetSubClientPropertiesRequest request, int userId, int localeId, Dictionary<string, object> filters)
        {
            request.user = new CvEntitiesMsg.UserEntity { userId = userId };
            request.filters = filters?.Select(f => new CvEntitiesMsg.NameValue { name = f.Key, value = Convert.ToString(f.Value) }).ToList();
            var response = CVWebUtil.Send<AppMsg.GetSubClientPropertiesResponse>(request);
            // An empty list travels as no elements, so it is read back as none.
            response.subClientProperties ??= new List<AppMsg.SubClientInfo>();
            return response;
        }
    }
}
