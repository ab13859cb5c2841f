/*
 * Entry point that runs database migration and Token.Init once with a short-lived context, then
 * configures iCommon and starts a Kestrel host built from Startup. A migration failure is printed
 * and skipped, so Token.Init still runs. Any other init failure is also printed, so the host
 * starts even without a reachable database.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Net;
using Wlniao;
using Wlniao.i;

public class Program
{
    internal const string avatar = "/img/avatar.svg";
    /// <summary>
    /// Empty when the variable is unset, in which case FeeOrder.WxPush falls back to the iCommon
    /// host.
    /// </summary>
    internal static string iAppUrl = Config.GetEnvironment("iAppUrl", "");

    public static void Main(string[] args)
    {
        try
        {
            using (var db = new Models.MyContext())
            {
                try { db.Database.Migrate(); } catch { Console.WriteLine("Migrate Faild"); }
                Models.Token.Init(db);
            }
        }
        catch
        {
            Console.WriteLine("Init Faild");
        }
        iCommon.SetToken("test.example", "YOUR_TOKEN_SECRET");
        var host = new WebHostBuilder()
            .UseContentRoot(Directory.GetCurrentDirectory())
            .UseKestrel(o => {
                o.Listen(IPAddress.Any, XCore.ListenPort);
            })
            .UseStartup<Startup>()
            .Build();
        host.Run();
    }
}
