using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Text;
using GALLANIX.WebServer.Controllers;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// The handlers' one path to the CommServe, and the conversion of request values.
    /// </summary>
    public static class CVWebUtil
    {
        /// <summary>The CommServe's address, from the setting CommServe:Url.</summary>
        public static string CommServeUrl = "http://127.0.0.1:" + DeploymentConstants.CVDPort;

        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(DeploymentConstants.TimeOut) };

        /// <summary>
        /// Sends the request message to the CommServe as XML and decodes its reply.
        /// </summary>
        public static T Send<T>(object request) where T : new()
        {
            if (request == null)
            {
                throw new ParameterException("The request message is missing");
            }
            using var content = new StringContent(XMLDecoder.WriteXml(request), Encoding.UTF8, "application/xml");
            using HttpResponseMessage response = client.PostAsync(CommServeUrl, content).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return (T)XMLDecoder.ReadXml(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), new T());
        }

        /// <summary>
        /// Sends the request and tells whether the reply's error code is 0.
        /// </summary>
        public static (T, bool) SendCheck<T>(object request) where T : ProcessingInfoBase, new()
        {
            T reply = Send<T>(request);
            return (reply, reply.errorCode == 0);
        }

        /// <summary>
        /// Converts a request value: enums by name or number, bool, numbers and DateTime.
        /// </summary>
        public static T ConvertToType<T>(string value)
        {
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, value, true);
            }
            return (T)TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value);
        }
    }
}
