// Stands in for the iCenter platform server's directory services (organisations, enums, users,
// accounts) and the app-registration records, answered from the in-process tenant of an iCommon.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace Wlniao.i
{
    public class Organ
    {
        public string id { get; set; }
        public string name { get; set; }
        public string parent { get; set; } = "";

        public static Organ Get(iCommon icommon, string id) => icommon?.T?.FindOrgan(id);

        /// <summary>The organs the user holds any permission in, with the organs below them (all organs when sid is empty).</summary>
        public static List<Organ> GetList(iCommon icommon, string sid)
        {
            var t = icommon?.T;
            if (t == null) return new List<Organ>();
            if (string.IsNullOrEmpty(sid)) return t.organs.ToList();
            var user = t.FindUser(sid);
            if (user == null) return new List<Organ>();
            var held = user.permissions.Where(p => p.Value.Count > 0).Select(p => p.Key).ToHashSet();
            return t.organs.Where(o => t.Lineage(o.id).Any(a => held.Contains(a.id))).ToList();
        }

        public static string GetName(iCommon icommon, string id) => Get(icommon, id)?.name ?? "";

        public static string GetFullName(iCommon icommon, string id) =>
            string.Join("/", (icommon?.T?.Lineage(id) ?? Enumerable.Empty<Organ>()).Reverse().Select(o => o.name));
    }

    public class Enum
    {
        public string key { get; set; }
        public string label { get; set; }
        public string description { get; set; } = "";

        /// <summary>The items of an enum type: keys "{parent}-…".</summary>
        public static List<Enum> GetList(iCommon icommon, string parent)
        {
            var t = icommon?.T;
            if (t == null) return new List<Enum>();
            lock (t) return t.enums.Where(e => e.key != null && e.key.StartsWith(parent + "-")).ToList();
        }

        public static string GetName(iCommon icommon, string key)
        {
            var t = icommon?.T;
            if (t == null || string.IsNullOrEmpty(key)) return "";
            lock (t) return t.enums.FirstOrDefault(e => e.key == key)?.label ?? "";
        }
    }

    public class User
    {
        public string sid { get; set; }
        public string name { get; set; }
        public string mobile { get; set; }
        [JsonProperty] internal Dictionary<string, List<string>> permissions { get; set; } = new();

        /// <summary>Finds a user by the given field ("sid" or "mobile").</summary>
        public static User Get(iCommon icommon, string value, string field)
        {
            if (icommon?.T == null || string.IsNullOrEmpty(value)) return null;
            return icommon.T.users.FirstOrDefault(u => (field == "mobile" ? u.mobile : u.sid) == value);
        }

        public static string GetSidByMobile(iCommon icommon, string mobile) => Get(icommon, mobile, "mobile")?.sid ?? "";
    }

    public static class Account
    {
        public static string GetName(iCommon icommon, string sid) => User.Get(icommon, sid, "sid")?.name ?? "";
    }

    public class AppMenu
    {
        public int sort { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string link { get; set; }
        public string icon { get; set; }
        public string authority { get; set; }
    }

    public class Authority
    {
        public enum Type { Global = 0, School = 1 }
        public Type type { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }

    public static class Tool
    {
        /// <summary>This server's own IPv4 address.</summary>
        public static string GetIP()
        {
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? "127.0.0.1";
            }
            catch (SocketException) { return "127.0.0.1"; }
        }
    }
}
