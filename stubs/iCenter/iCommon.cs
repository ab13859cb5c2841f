// Stands in for the iCenter platform server (and the Wlniao iCommon client that talks to it):
// an in-process server whose tenants, organisations, users and settings are seeded from icenter.json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Wlniao.i
{
    internal class Tenant
    {
        public string host { get; set; }
        public string token { get; set; }
        public string wkey { get; set; }
        public bool https { get; set; }
        public Dictionary<string, string> settings = new(), labels = new();
        public List<Organ> organs = new();
        public List<User> users = new();
        [JsonIgnore] public List<Enum> enums = new();
        [JsonIgnore] public Dictionary<string, AppRegistration> apps = new();
        [JsonIgnore] public DateTime register = DateTime.MinValue;

        public User FindUser(string sid) => string.IsNullOrEmpty(sid) ? null : users.FirstOrDefault(u => u.sid == sid);
        public Organ FindOrgan(string id) => string.IsNullOrEmpty(id) ? null : organs.FirstOrDefault(o => o.id == id);
        // the organ and its ancestors, nearest first
        public IEnumerable<Organ> Lineage(string id)
        {
            for (var o = FindOrgan(id); o != null; o = FindOrgan(o.parent)) yield return o;
        }
    }

    internal class AppRegistration
    {
        public string host, name;
        public List<AppMenu> menus = new();
        public List<Enum> enums = new();
        public List<Authority> permissions = new();
    }

    public record WxMessage(string host, string sid, string tempid, string first, string remark, string url, string[] data);

    public class iCommon
    {
        public static string iApp = "finance";
        /// <summary>Template messages accepted by WxPush (for tests to inspect).</summary>
        public static readonly List<WxMessage> WxMessages = new();

        static readonly Dictionary<string, Tenant> tenants;
        static readonly ConcurrentDictionary<string, string> tokens = new();
        static readonly ConcurrentDictionary<string, Hashtable> wxpays = new();
        internal static string DefaultHost { get; private set; } = "";

        static iCommon()
        {
            var asm = typeof(iCommon).Assembly;
            using var reader = new StreamReader(asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(n => n.EndsWith("icenter.json"))));
            var seed = JsonConvert.DeserializeObject<Dictionary<string, List<Tenant>>>(reader.ReadToEnd());
            tenants = seed["tenants"].ToDictionary(t => Normalize(t.host));
        }

        internal static string Normalize(string host)
        {
            host = (host ?? "").Trim();
            var i = host.IndexOf("://");
            return (i >= 0 ? host.Substring(i + 3) : host).TrimEnd('/').ToLowerInvariant();
        }

        public static void SetToken(string host, string token) => SetToken(new KeyValuePair<string, string>(host, token));
        public static void SetToken(params KeyValuePair<string, string>[] pairs)
        {
            foreach (var kv in pairs)
            {
                var host = Normalize(kv.Key);
                if (host == "") continue;
                tokens[host] = kv.Value ?? "";
                if (DefaultHost == "" && tenants.ContainsKey(host)) DefaultHost = host;
            }
        }

        public string Host { get; private set; }
        public bool Https { get; private set; }
        public string wKey { get; private set; } = "";
        public string iToken { get; private set; } = "";
        public string iMessage { get; private set; } = "";
        internal Tenant T { get; private set; }

        /// <summary>When the app was last registered on this tenant (kept by the server).</summary>
        public DateTime iRegister
        {
            get => T?.register ?? DateTime.MinValue;
            set { if (T != null) T.register = value; }
        }

        /// <summary>Connects with the token registered through SetToken.</summary>
        public static iCommon Create(string host, bool https)
        {
            var key = Normalize(host);
            if (key == "" || !tenants.ContainsKey(key)) return null;
            if (!tokens.TryGetValue(key, out var token) || token == "")
                return new iCommon { Host = key, Https = Https_(host, https), iMessage = "Token参数未配置，请先配置或注册" };
            return Create(host, token, https);
        }

        public static iCommon Create(string host, string token) => Create(host, token, false);

        static bool Https_(string host, bool https) => host.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase) || (!host.Contains("://") && https);

        static iCommon Create(string host, string token, bool https)
        {
            var key = Normalize(host);
            if (key == "" || !tenants.TryGetValue(key, out var t)) return null;
            var ic = new iCommon { Host = key, Https = Https_(host, https || t.https) };
            if (t.token != token)
            {
                ic.iMessage = "Token参数配置错误，请重新配置或注册";
                return ic;
            }
            ic.T = t;
            ic.wKey = t.wkey;
            ic.iToken = token;
            ic.iMessage = t.apps.ContainsKey(iApp) ? "install" : "validation";
            return ic;
        }

        public string Setting(string key, string defaultValue) =>
            T != null && T.settings.TryGetValue(key, out var v) ? v : defaultValue;

        /// <summary>Saves a tenant setting for the life of the process.</summary>
        public void SetSetting(string key, string value)
        {
            if (T != null) lock (T) T.settings[key] = value;
        }

        public string GetLabel(string key, string defaultValue) =>
            T != null && T.labels.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : defaultValue;

        public string GetName(string key) => Enum.GetName(this, key);

        public string AppHost(string app) =>
            T != null && T.apps.TryGetValue(app ?? "", out var reg) && !string.IsNullOrEmpty(reg.host)
                ? (reg.host.Contains("://") ? reg.host : "http://" + reg.host) : "";

        public ApiResult<T1> Post<T1>(string controller, string action, string body, params KeyValuePair<string, string>[] args)
        {
            if (T == null) return new ApiResult<T1>(string.IsNullOrEmpty(iMessage) ? "未连接iCenter" : iMessage);
            if (controller != "app" || action != "enroll") return new ApiResult<T1>("接口不存在：" + controller + "/" + action);
            var reg = JsonConvert.DeserializeObject<AppRegistration>(body ?? "") ?? new AppRegistration();
            var arg = args.GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.Last().Value);
            if (!arg.TryGetValue("app", out var app) || string.IsNullOrEmpty(app)) return new ApiResult<T1>("应用标识未指定");
            reg.host = arg.GetValueOrDefault("host", "");
            reg.name = arg.GetValueOrDefault("name", app);
            lock (T)
            {
                T.apps[app] = reg;
                T.enums.RemoveAll(e => reg.enums.Any(r => r.key == e.key));
                T.enums.AddRange(reg.enums);
            }
            return new ApiResult<T1> { success = true, message = "success" };
        }

        public ApiResult<string> WxPush(string sid, string tempid, string first, string remark, string url, params string[] data)
        {
            if (T == null) return new ApiResult<string>("未连接iCenter");
            if (string.IsNullOrEmpty(tempid)) return new ApiResult<string>("消息模板未设置");
            if (T.FindUser(sid) == null) return new ApiResult<string>("用户不存在");
            lock (WxMessages)
            {
                WxMessages.Add(new WxMessage(Host, sid, tempid, first, remark, url, data ?? new string[0]));
                return new ApiResult<string> { success = true, message = "msg" + WxMessages.Count };
            }
        }

        ApiResult<string> NewWxPay(string payid, double amount)
        {
            if (T == null) return new ApiResult<string>("未连接iCenter");
            if (string.IsNullOrEmpty(payid)) return new ApiResult<string>("支付单号未指定");
            if (amount <= 0) return new ApiResult<string>("支付金额必须大于零");
            var state = wxpays.GetOrAdd(payid, _ => new Hashtable { ["ispay"] = false });
            lock (state)
            {
                if ((bool)state["ispay"]) return new ApiResult<string>("订单已支付");
                state["amount"] = amount;
            }
            return new ApiResult<string> { success = true, message = "success" };
        }

        /// <summary>Native (QR code) payment: data is the code_url to show as a QR code.</summary>
        public ApiResult<string> NewWxQrPay(string payid, double amount, string body, string attach, string notify)
        {
            var res = NewWxPay(payid, amount);
            if (res.success) res.data = "weixin://wxpay/bizpayurl?payid=" + Uri.EscapeDataString(payid) + "&amount=" + amount.ToString("F2");
            return res;
        }

        /// <summary>JSAPI payment inside WeChat: the JSON parameters for WeixinJSBridge, or "" when refused.</summary>
        public string NewWxMpPay(string payid, double amount, string body, string openid, string ip, string attach, string notify)
        {
            if (string.IsNullOrEmpty(openid) || !NewWxPay(payid, amount).success) return "";
            return JsonConvert.SerializeObject(new
            {
                appId = wKey,
                timeStamp = DateTools.GetUnix().ToString(),
                nonceStr = Guid.NewGuid().ToString("N"),
                package = "prepay_id=" + payid,
                amount = amount.ToString("F2"),
                openid
            });
        }

        public ApiResult<Hashtable> QueryWxPay(string payid)
        {
            if (T == null) return new ApiResult<Hashtable>("未连接iCenter");
            if (string.IsNullOrEmpty(payid) || !wxpays.TryGetValue(payid, out var state)) return new ApiResult<Hashtable>("支付单不存在");
            lock (state)
            {
                var data = new Hashtable { ["ispay"] = state["ispay"] };
                if ((bool)state["ispay"])
                {
                    data["paytime"] = state["paytime"];
                    data["payamount"] = state["payamount"];
                    data["payorder"] = state["payorder"];
                }
                return new ApiResult<Hashtable> { success = true, message = "success", data = data };
            }
        }

        /// <summary>Test hook: the payer has paid payid (amount 0 = the amount the pay request asked for).</summary>
        public static void MarkWxPaid(string payid, double amount = 0)
        {
            var state = wxpays.GetOrAdd(payid, _ => new Hashtable { ["amount"] = 0.0 });
            lock (state)
            {
                state["ispay"] = true;
                state["paytime"] = DateTools.GetUnix();
                state["payamount"] = amount > 0 ? amount : state["amount"] ?? 0.0;
                state["payorder"] = "WX" + DateTime.Now.ToString("yyyyMMddHHmmss") + Math.Abs(payid.GetHashCode() % 100000).ToString("D5");
            }
        }

        internal bool HasPermission(string sid, string organ, string codes)
        {
            var user = T?.FindUser(sid);
            var wanted = (codes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (user == null || wanted.Length == 0) return false;
            var granted = string.IsNullOrEmpty(organ) || organ == "organs"
                ? user.permissions.Values.SelectMany(c => c)
                : T.Lineage(organ).SelectMany(o => user.permissions.GetValueOrDefault(o.id) ?? new List<string>());
            return granted.Intersect(wanted).Any();
        }
    }
}
