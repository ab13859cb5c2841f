/*
 * Registers the MySQL EF Core provider, MyContext and MVC, then serves static files and maps
 * conventional routes to the xcenter, wx, app, ajax and chart controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

public class Startup
{
    public Startup(IHostingEnvironment env)
    {
    }
    public void ConfigureServices(IServiceCollection services)
    {
        // Endpoint routing is switched off because UseMvc with a route table relies on the classic
        // routing path.
        services.AddEntityFrameworkMySql().AddDbContext<Models.MyContext>().AddMvc(o => o.EnableEndpointRouting = false);
    }
    public void Configure(IApplicationBuilder app)
    {
        app.UseStaticFiles();
        // Routes are tried in order, so the .txt, wx, app, ajax and chart prefixes must stay ahead
        // of the bare {action} patterns. For example, wx/orderview from FeeOrder.WxPush matches
        // Wxin, while a path like /fees falls through to the fees action of app via App5.
        app.UseMvc(routes =>
        {
            routes.MapRoute(name: "Docs", template: "{filename}.txt", defaults: new { controller = "xcenter", action = "verify" });
            routes.MapRoute(name: "Wxin", template: "wx/{action}", defaults: new { controller = "wx", action = "index" });
            routes.MapRoute(name: "App0", template: "app/{action}/{op}", defaults: new { controller = "app", action = "index" });
            routes.MapRoute(name: "App1", template: "app/{action}", defaults: new { controller = "app", action = "index" });
            routes.MapRoute(name: "App2", template: "ajax/{action}", defaults: new { controller = "ajax", action = "index" });
            routes.MapRoute(name: "App3", template: "chart/{action}", defaults: new { controller = "chart", action = "index" });
            routes.MapRoute(name: "App4", template: "{action}/{op}", defaults: new { controller = "app" });
            routes.MapRoute(name: "App5", template: "{action}", defaults: new { controller = "app" });
            routes.MapRoute(name: "Root", template: "", defaults: new { controller = "app", action = "index" });

        });
    }
}
