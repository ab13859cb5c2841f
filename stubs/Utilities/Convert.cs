// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System;
using System.Globalization;

namespace Wlniao
{
    /// <summary>Lenient conversions: a value that does not parse gives 0.</summary>
    public static class Convert
    {
        static string Text(object value) => value == null ? "" : (System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
        public static double ToDouble(object value) =>
            double.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && !double.IsNaN(d) && !double.IsInfinity(d) ? d : 0;
        public static long ToLong(object value)
        {
            if (long.TryParse(Text(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            var d = Math.Truncate(ToDouble(value));
            return d > long.MinValue && d < long.MaxValue ? (long)d : 0;
        }
        public static int ToInt(object value)
        {
            var l = ToLong(value);
            return l >= int.MinValue && l <= int.MaxValue ? (int)l : 0;
        }
    }

    public static class StringExtend
    {
        public static bool IsNotNullAndEmpty(this string text) => !string.IsNullOrEmpty(text);
        public static double ToDouble(this string text) => Convert.ToDouble(text);
        /// <summary>Splits by any of the separators, dropping empty parts.</summary>
        public static string[] SplitBy(this string text, params string[] separators) =>
            string.IsNullOrEmpty(text) ? new string[0] : text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
    }
}
