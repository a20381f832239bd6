/*
 * Holds shared constants: resource kind names, an API version string, a port number, a timeout
 * value and the JSON content type string, all fixed when compiled.
 */
using System;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// This class return respective constant values
    /// </summary>
    public static class DeploymentConstants
    {
        public const string Deployment = "Deployment";
        public const string Service = "Service";
        public const string PVC = "PersistentVolumeClaim";
        public const string ConfigMap = "ConfigMap";
        /// <summary>
        /// A short holds at most 32767, so any larger port would need a wider type here.
        /// </summary>
        public const short CVDPort = 8400;
        public const string APIVersion = "v1";
        public const Int16 TimeOut = 60;
        public const string ContentTypeJSON = "application/json";
    }
}
