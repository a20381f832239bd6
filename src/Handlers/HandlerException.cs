using System;
using System.Net;

namespace GALLANIX.WebServer.Handlers
{
    public enum HandlerError { ERROR_GENERIC_1 = 1, System = 2 }

    /// <summary>
    /// An error that the web server answers with its HTTP status (500 for a HandlerError) and its
    /// data, or else its message, as the body.
    /// </summary>
    public class HandlerException : Exception
    {
        public int StatusCode { get; }
        public object ErrorData { get; }

        public HandlerException(HttpStatusCode status, string message = null, Exception inner = null)
            : base(message ?? status.ToString(), inner)
        {
            StatusCode = (int)status;
        }

        public HandlerException(HttpStatusCode status, object data, string message)
            : this(status, message)
        {
            ErrorData = data;
        }

        public HandlerException(int status, string message, Exception inner)
            : base(message, inner)
        {
            StatusCode = status;
        }

        public HandlerException(HandlerError error, int errorCode, string message, object data = null, string caller = null)
            : base(message)
        {
            StatusCode = (int)HttpStatusCode.InternalServerError;
            ErrorData = data;
        }
    }

    /// <summary>A missing or malformed request parameter; answered with 400.</summary>
    public class ParameterException : Exception
    {
        public ParameterException(string message = "Invalid parameter") : base(message) { }
    }
}
