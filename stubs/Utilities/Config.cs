// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System;

namespace Wlniao
{
    public static class Config
    {
        /// <summary>The environment variable's value, or the default when it is unset or empty.</summary>
        public static string GetEnvironment(string name, string defaultValue)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? defaultValue : v;
        }
    }

    public static class XCore
    {
        public static int ListenPort
        {
            get { var p = Convert.ToInt(Config.GetEnvironment("ListenPort", "5000")); return p > 0 && p < 65536 ? p : 5000; }
        }
    }

    public static class DbConnectInfo
    {
        public static string WLN_CONNSTR_MYSQL => Config.GetEnvironment("WLN_CONNSTR_MYSQL", "");
    }
}
