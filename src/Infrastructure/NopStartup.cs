/*
 * Registers the plugin's services with the dependency container and adds the redirect middleware
 * to the request pipeline. Most services live for one request scope; the job runner, the route
 * provider and two loggers are single instances. The step migrators are all registered under one
 * interface.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Infrastructure;

/// <summary>
/// Represents the object for configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<WooCommerceMigrationPlugin>();
        services.AddSingleton<IRouteProvider, RouteProvider>();
        // One job runner instance serves the whole application, so anything it keeps between calls
        // is shared by every request.
        services.AddSingleton<MigrationJobRunner>();
        services.AddScoped<MigrationMapService>();
        services.AddScoped<MigrationStagingService>();
        services.AddScoped<MigrationLogService>();
        services.AddScoped<MigrationServices>();
        services.AddScoped<AddressHelper>();
        // Both loggers are single instances, shared across requests and runs.
        services.AddSingleton<ZENDATRALogger>();
        services.AddSingleton<FNSLogger>();
        services.AddScoped<MigrationRunService>();
        services.AddScoped<MigrationSettingsService>();
        services.AddScoped<MigrationRedirectService>();
        services.AddScoped<ContentImageService>();
        services.AddScoped<PasswordRecoveryService>();
        services.AddScoped<SlugHelper>();
        services.AddScoped<DimensionHelper>();
        services.AddScoped<MenuHelper>();
        services.AddScoped<WooPagedReader>();
        // Code that asks for IWooCommerceSource receives RestApiSource.
        services.AddScoped<IWooCommerceSource, RestApiSource>();
        // These are typed clients: the container gives each one an HttpClient from the shared
        // factory, and they are created per resolution, not as singletons.
        services.AddHttpClient<WooRestClient>();
        services.AddHttpClient<WooFileDownloader>();
        // Every IEntityMigrator registration is kept. Resolving IEnumerable<IEntityMigrator>
        // yields all seventeen in this order, while resolving a single one yields ClearMigrator,
        // the last one registered.
        services.AddScoped<IEntityMigrator, StoreMigrator>();
        services.AddScoped<IEntityMigrator, CategoryMigrator>();
        services.AddScoped<IEntityMigrator, BrandMigrator>();
        services.AddScoped<IEntityMigrator, ProductMigrator>();
        services.AddScoped<IEntityMigrator, InventoryMigrator>();
        services.AddScoped<IEntityMigrator, ReviewMigrator>();
        services.AddScoped<IEntityMigrator, CustomerMigrator>();
        services.AddScoped<IEntityMigrator, CouponMigrator>();
        services.AddScoped<IEntityMigrator, OrderMigrator>();
        services.AddScoped<IEntityMigrator, PageMigrator>();
        services.AddScoped<IEntityMigrator, PostMigrator>();
        services.AddScoped<IEntityMigrator, PolicyMigrator>();
        services.AddScoped<IEntityMigrator, MenuMigrator>();
        services.AddScoped<IEntityMigrator, RedirectMigrator>();
        services.AddScoped<IEntityMigrator, ProductMetaMigrator>();
        services.AddScoped<IEntityMigrator, UndoMigrator>();
        services.AddScoped<IEntityMigrator, ClearMigrator>();
    }

    public void Configure(IApplicationBuilder application)
    {
        //old WooCommerce URLs are answered before routing
        application.UseMiddleware<MigrationRedirectMiddleware>();
    }

    /// <summary>
    /// nopCommerce configures startups in ascending Order, so this middleware is added after the
    /// startups with lower values.
    /// </summary>
    public int Order => 3000;
}
