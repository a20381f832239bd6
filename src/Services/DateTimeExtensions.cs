using System;

namespace GALLANIX.WebServer.Services
{
    /// <summary>Unix time (seconds since 1970-01-01 UTC) to and from DateTime.</summary>
    public static class DateTimeExtensions
    {
        public static DateTime FromUnixTime(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;

        public static long ToUnixTime(this DateTime time) => new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
    }
}
