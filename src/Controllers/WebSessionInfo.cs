/*
 * Looks up the session of the request being served and keeps it in that request's
 * HttpContext.Items, so later reads in the same request skip the CommServe. Accessor must be set
 * before any member is used. The session getter throws HandlerException with 401 when the
 * Authtoken header is missing or empty, or when the CommServe answers with an error or no session.
 * LocaleId and GetLoggedInUserInfo both read through that one cached session.
 */
using System;
using System.Net;
using GALLANIX.WebServer.Handlers;
using Microsoft.AspNetCore.Http;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// The current request's session, resolved by the CommServe from the request's Authtoken
    /// header. A request without a known token is answered with 401.
    /// </summary>
    public static class WebSessionInfo
    {
        /// <summary>
        /// Every member reads the current HttpContext through this, so it has to be assigned before
        /// the first request is handled.
        /// </summary>
        public static IHttpContextAccessor Accessor;

        private static AppMsg.SessionInfo Session
        {
            get
            {
                HttpContext context = Accessor.HttpContext;
                // Items lives for one request only, so a cached session is never seen by another
                // request.
                if (context.Items["Session"] is AppMsg.SessionInfo session)
                {
                    return session;
                }

                string token = GetWebRequestHeaderValue("Authtoken");
                if (string.IsNullOrEmpty(token))
                {
                    throw new HandlerException(HttpStatusCode.Unauthorized, "The Authtoken header is missing.");
                }
                AppMsg.GetSessionInfoResp resp = CVWebUtil.Send<AppMsg.GetSessionInfoResp>(new AppMsg.GetSessionInfoReq { token = token });
                // A nonzero errorCode and a null session both count as an unknown token; nothing
                // is cached then, so the next read in the same request asks the CommServe again.
                if (resp.errorCode != 0 || resp.session == null)
                {
                    throw new HandlerException(HttpStatusCode.Unauthorized, resp.errorMessage ?? "Unknown Authtoken.");
                }
                context.Items["Session"] = resp.session;
                return resp.session;
            }
        }

        public static int LocaleId => Session.localeId;

        public static void GetLoggedInUserInfo(out Guid sessionId, out int userId, out string userName)
        {
            AppMsg.SessionInfo session = Session;
            // A null sessionId, or one that is not a Guid, gives Guid.Empty rather than an error.
            sessionId = Guid.TryParse(session.sessionId, out Guid id) ? id : Guid.Empty;
            userId = session.userId;
            userName = session.userName;
        }

        public static string GetWebRequestHeaderValue(string key)
        {
            HttpContext context = Accessor.HttpContext;
            // Returns null both when there is no current HttpContext and when the header is
            // absent; a header sent more than once comes back as its values joined by commas.
            return context != null && context.Request.Headers.TryGetValue(key, out var value) ? value.ToString() : null;
        }
    }
}
