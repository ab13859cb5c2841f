// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System;
using System.Globalization;

namespace Wlniao
{
    /// <summary>Unix-seconds date helpers; all DateTime values are local time.</summary>
    public static class DateTools
    {
        public static DateTime GetNow() => DateTime.Now;
        public static long GetUnix() => DateTimeOffset.Now.ToUnixTimeSeconds();
        public static long GetUnix(this DateTime time) => (long)Math.Floor((time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds);
        public static DateTime Convert(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        public static DateTime Convert(string text) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;
        public static DateTime ConvertToUnspecified(string text) => DateTime.SpecifyKind(Convert(text), DateTimeKind.Unspecified);
        public static string Format(string format) => DateTime.Now.ToString(format, CultureInfo.InvariantCulture);
        public static string FormatUnix(long unix, string format) => Convert(unix).ToString(format, CultureInfo.InvariantCulture);
    }
}
