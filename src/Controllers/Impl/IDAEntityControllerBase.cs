using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers.Impl
{
    /// <summary>
    /// Base of the controllers of backup entities: optional parameters and headers with their
    /// defaults, entity associations from the request, and the entity-cache filters.
    /// </summary>
    public abstract class IDAEntityControllerBase : CVControllerBase
    {
        /// <summary>The header that asks for entity-cache filters, as name=value pairs joined by '&amp;'.</summary>
        public const string EntityCacheFilterHeader = "entityCacheFilter";

        protected IDAEntityControllerBase(IServiceProvider provider) : base(provider) { }

        [NonAction]
        public T GetConvertParameter<T>(string name, T defaultValue) => GetConvertParameter(name, defaultValue, null);

        [NonAction]
        public T GetConvertHeaderValue<T>(string key, T defaultValue) => GetConvertHeaderValue(key, defaultValue, null);

        [NonAction]
        public NameValueCollection GetQueryParameters() => HttpUtility.ParseQueryString(Request.QueryString.Value ?? string.Empty);

        /// <summary>Reads the entity-cache filters; true when the request has none.</summary>
        [NonAction]
        public bool GetEntityCacheFilterParams(ref Dictionary<string, object> filters)
        {
            string header = GetConvertHeaderValue(EntityCacheFilterHeader, string.Empty);
            NameValueCollection pairs = HttpUtility.ParseQueryString(header);
            filters = new Dictionary<string, object>();
            foreach (string name in pairs.AllKeys)
            {
                if (name != null) filters[name] = pairs[name];
            }
            return filters.Count == 0;
        }

        /// <summary>The association of the entity of the type with the id.</summary>
        [NonAction]
        public AppMsg.Associations GetConvertedAssociation(CvEntitiesMsg.EntityType entityType, string id)
        {
            int entityId = Handlers.CVWebUtil.ConvertToType<int>(id);
            var entity = new CvEntitiesMsg.SubClientEntity();
            if (entityType == CvEntitiesMsg.EntityType.subclient) entity.subclientId = entityId; else entity.clientId = entityId;
            return new AppMsg.Associations { entity = new List<CvEntitiesMsg.SubClientEntity> { entity } };
        }

        /// <summary>The association named by the request's clientId, clientName, subclientId and subclientName.</summary>
        [NonAction]
        public AppMsg.Associations GetConvertedAssociationByQueryParams(CvEntitiesMsg.EntityType entityType)
        {
            var entity = new CvEntitiesMsg.SubClientEntity
            {
                clientId = GetConvertParameter("clientId", 0),
                clientName = GetConvertParameter("clientName", (string)null),
                subclientId = entityType == CvEntitiesMsg.EntityType.subclient ? GetConvertParameter("subclientId", 0) : 0,
                subclientName = entityType == CvEntitiesMsg.EntityType.subclient ? GetConvertParameter("subclientName", (string)null) : null
            };
            return new AppMsg.Associations { entity = new List<CvEntitiesMsg.SubClientEntity> { entity } };
        }

    }
}
