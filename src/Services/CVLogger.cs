/*
 * Maps the app's Severity scale onto ILogger levels and writes every entry as caller then message
 * through one template.
 */
using System;
using Microsoft.Extensions.Logging;

namespace GALLANIX.WebServer.Services
{
    public enum Severity { Trace, Debug, Info, Informational, Notice, Audit, Error }

    /// <summary>
    /// The controllers' logger: writes each entry with its severity and the calling method's name.
    /// </summary>
    public class CVLogger
    {
        private readonly ILogger logger;

        public CVLogger(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Info and Informational both become Information, and Notice and Audit become Warning.
        /// </summary>
        private static LogLevel ToLevel(Severity severity) => severity switch
        {
            Severity.Trace => LogLevel.Trace,
            Severity.Debug => LogLevel.Debug,
            Severity.Error => LogLevel.Error,
            Severity.Notice or Severity.Audit => LogLevel.Warning,
            _ => LogLevel.Information
        };

        /// <summary>
        /// caller is a plain optional parameter, so the entry shows only what the call passes, null
        /// when omitted.
        /// </summary>
        public void Write(Severity severity, string message, string caller = null)
        {
            logger.Log(ToLevel(severity), "{Caller}: {Message}", caller, message);
        }

        public void Write(Severity severity, Exception exception, string caller = null)
        {
            // The exception object is passed to ILogger as well, and its Message fills the
            // template.
            logger.Log(ToLevel(severity), exception, "{Caller}: {Message}", caller, exception.Message);
        }
    }
}
