using System;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>Marks a parameter as naming an entity of the given type.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class CVEntityAttribute : Attribute
    {
        public CvEntitiesMsg.EntityType EntityType { get; }

        public CVEntityAttribute(CvEntitiesMsg.EntityType entityType)
        {
            EntityType = entityType;
        }
    }
}
