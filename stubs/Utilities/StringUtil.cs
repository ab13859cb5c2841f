// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System;
using System.Linq;
using System.Text;
using ICU4N.Text;

namespace Wlniao.Text
{
    public static class StringUtil
    {
        public static string UrlEncode(string text) => Uri.EscapeDataString(text ?? "");
        public static bool IsNumber(string text) => !string.IsNullOrEmpty(text) && text.All(c => c >= '0' && c <= '9');
        public static bool IsMobile(string text) => text != null && text.Length == 11 && text[0] == '1' && IsNumber(text);
        public static string Join(string separator, string[] values) => string.Join(separator, values ?? new string[0]);

        public static string CreateRndStr(int length)
        {
            const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            var sb = new StringBuilder(length);
            for (var i = 0; i < length; i++) sb.Append(chars[Random.Shared.Next(chars.Length)]);
            return sb.ToString();
        }

        /// <summary>A whole number in Chinese capital numerals, e.g. 1005 -> 壹仟零伍 (the caller adds 元/分).</summary>
        public static string ConvertToCHNNumber(long number)
        {
            if (number == 0) return "零";
            if (number < 0) return "负" + ConvertToCHNNumber(-number);
            var parts = new System.Collections.Generic.List<int>();
            for (; number > 0; number /= 10000) parts.Insert(0, (int)(number % 10000));
            var result = "";
            var zero = false;
            for (int i = 0; i < parts.Count; i++)
            {
                int part = parts[i], g = parts.Count - 1 - i;
                if (part == 0) { zero = result.Length > 0; continue; }
                if (result.Length > 0 && (zero || part < 1000)) result += "零";
                result += Section(part) + (g > 0 ? "万亿兆"[g - 1].ToString() : "");
                zero = false;
            }
            return result;
        }
        static string Section(int part)
        {
            var s = "";
            var zero = false;
            for (int i = 3, p = 1000; i >= 0; i--, p /= 10)
            {
                var d = part / p % 10;
                if (d == 0) { zero = s.Length > 0; continue; }
                if (zero) s += "零";
                s += "零壹贰叁肆伍陆柒捌玖"[d] + (i > 0 ? "拾佰仟"[i - 1].ToString() : "");
                zero = false;
            }
            return s;
        }

        static readonly Transliterator pinyin = Transliterator.GetInstance("Han-Latin; Latin-ASCII; Lower");
        static string[] Syllables(string text)
        {
            if (string.IsNullOrEmpty(text)) return new string[0];
            lock (pinyin) return pinyin.Transliterate(text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>Full pinyin of a Chinese text, e.g. 张三 -> zhangsan.</summary>
        public static string Chs2PinyinSpell(string text) => string.Concat(Syllables(text));
        /// <summary>Pinyin initials of a Chinese text, e.g. 张三 -> zs.</summary>
        public static string Chs2PinyinSplit(string text) => string.Concat(Syllables(text).Select(s => s[0]));
    }
}
