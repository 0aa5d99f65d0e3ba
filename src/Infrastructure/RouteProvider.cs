/*
 * Maps two fixed admin URLs, the settings page and the run dashboard, to controller actions under
 * route names from WooCommerceMigrationDefaults.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Infrastructure;

/// <summary>
/// Represents the plugin's named routes
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The defaults object sets the area, so the Admin-area controller handles this URL.
        endpointRouteBuilder.MapControllerRoute(WooCommerceMigrationDefaults.ConfigurationRouteName,
            "Admin/WooCommerceMigrationSettings/Configure",
            new { area = "Admin", controller = "WooCommerceMigrationSettings", action = "Configure" });

        // Code can build this URL from DashboardRouteName instead of writing out the path.
        endpointRouteBuilder.MapControllerRoute(WooCommerceMigrationDefaults.DashboardRouteName,
            "Admin/WooCommerceMigrationRun/Index",
            new { area = "Admin", controller = "WooCommerceMigrationRun", action = "Index" });
    }
}
