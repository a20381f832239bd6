using System;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// Base of the web server's controllers: reads and converts the request's route values,
    /// query string and headers, and carries the logger.
    /// </summary>
    [ApiController]
    public abstract class CVControllerBase : ControllerBase
    {
        public enum ContentMessageType { XmlType, JsonType }

        public enum CredentialsExpectedTokens { UsernameAndPassword, LoginPasswordDomain }

        protected CVLogger Logger { get; }

        protected CVControllerBase(IServiceProvider provider)
        {
            Logger = new CVLogger(provider.GetRequiredService<ILoggerFactory>().CreateLogger(GetType()));
        }

        private string FindParameter(string name)
        {
            // The action's own route values (its action and controller names) are not parameters.
            if (!ControllerContext.ActionDescriptor.RouteValues.ContainsKey(name) && Request.RouteValues.TryGetValue(name, out object routeValue) && routeValue != null)
            {
                return routeValue.ToString();
            }
            return Request.Query.TryGetValue(name, out var queryValue) ? queryValue.ToString() : null;
        }

        private string FindHeader(string key)
        {
            return Request.Headers.TryGetValue(key, out var value) ? value.ToString() : null;
        }

        private static T ConvertValue<T>(string name, string value, string caller)
        {
            try
            {
                return CVWebUtil.ConvertToType<T>(value);
            }
            catch (Exception)
            {
                throw new ParameterException(string.Format("Invalid value [{0}] for parameter [{1}] in {2}", value, name, caller));
            }
        }

        private static T Required<T>(string name, string value, string caller)
        {
            if (value == null)
            {
                throw new ParameterException(string.Format("Required parameter [{0}] is missing in {1}", name, caller));
            }
            return ConvertValue<T>(name, value, caller);
        }

        /// <summary>Reads a value from the route, then the query string; a missing one is the default.</summary>
        [NonAction]
        public T GetConvertParameter<T>(string name, T defaultValue, string caller)
        {
            string value = FindParameter(name);
            return value == null ? defaultValue : ConvertValue<T>(name, value, caller);
        }

        /// <summary>Reads a required value from the route, then the query string.</summary>
        [NonAction]
        public T GetConvertParameter<T>(string name, string caller = null)
        {
            return Required<T>(name, FindParameter(name), caller);
        }

        [NonAction]
        public T GetConvertHeaderValue<T>(string key, T defaultValue, string caller)
        {
            string value = FindHeader(key);
            return value == null ? defaultValue : ConvertValue<T>(key, value, caller);
        }

        [NonAction]
        public T GetConvertHeaderValue<T>(string key, string caller = null)
        {
            return Required<T>(key, FindHeader(key), caller);
        }

        /// <summary>
        /// Reads the credentials from the request headers: the login and the password are required,
        /// the domain is read only where the tokens include it.
        /// </summary>
        [NonAction]
        public (string, string, string) GetConvertCredentials(CredentialsExpectedTokens tokens, string loginKey = "username", string passwordKey = "password", string domainKey = "domainName", string caller = null)
        {
            string login = GetConvertHeaderValue<string>(loginKey, caller);
            string password = GetConvertHeaderValue<string>(passwordKey, caller);
            string domain = tokens == CredentialsExpectedTokens.LoginPasswordDomain ? FindHeader(domainKey) : null;
            return (login, password, domain);
        }
    }
}
