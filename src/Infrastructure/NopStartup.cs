using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;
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
        services.AddSingleton<MigrationJobRunner>();
        services.AddScoped<MigrationMapService>();
        services.AddScoped<MigrationStagingService>();
        services.AddScoped<MigrationLogService>();
        services.AddScoped<MigrationServices>();
        services.AddScoped<AddressHelper>();
        services.AddSingleton<ZENDATRALogger>();
        services.AddSingleton<FNSLogger>();
        services.AddScoped<IEntityMigrator, UndoMigrator>();
        services.AddScoped<IEntityMigrator, ClearMigrator>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}
