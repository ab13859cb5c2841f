// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System;

namespace Wlniao.Log
{
    public static class Loger
    {
        public static void Error(string message) => Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [ERROR] " + message);
    }
}
