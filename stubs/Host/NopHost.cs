// Stand-in for the nopCommerce web application's start: database, stand-in services, the plug-in, its routes and its install.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using FluentValidation;
using FluentValidation.AspNetCore;
using LinqToDB;
using LinqToDB.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

public static class NopHost
{
    /// <summary>
    /// Gets the assembly of the plug-in the host loads
    /// </summary>
    public static Assembly PluginAssembly => typeof(MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationPlugin).Assembly;

    /// <summary>
    /// Builds the application; the setting "DataFile" names the SQLite file (default App_Data/nop.db under the content root)
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(NopHost).Assembly.GetName().Name
        });
        builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

        var dataFile = Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["DataFile"] ?? "App_Data/nop.db"));
        Directory.CreateDirectory(Path.GetDirectoryName(dataFile)!);
        var connectionString = $"Data Source={dataFile}";

        var services = builder.Services;
        services.AddHttpContextAccessor();
        // The store lives in a SQLite file, a database that nopCommerce's own data providers do
        // not cover.
        services.AddSingleton<INopDataProvider>(new SqLiteNopDataProvider(connectionString));
        services.AddSingleton(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton(new PluginsInfo(Path.Combine(Path.GetDirectoryName(dataFile)!, "plugins.json"), [PluginAssembly]));
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddNopStandInServices();
        services.AddHostedService<TaskRunner>();

        //the plug-in's migrations, run as nopCommerce runs them
        services.AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(PluginAssembly).For.Migrations());

        //the plug-in's own services
        var startups = GetStartups().OrderBy(startup => startup.Order).ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(services, builder.Configuration);

        services.AddControllersWithViews()
            .AddApplicationPart(typeof(NopHost).Assembly)
            .AddApplicationPart(PluginAssembly);
        services.AddOptions<MvcViewOptions>()
            .Configure<IRazorViewEngine>((options, razorViewEngine) => options.ViewEngines.Insert(0, new PluginViewEngine(razorViewEngine)));
        services.AddFluentValidationAutoValidation();
        services.AddValidatorsFromAssembly(PluginAssembly);

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;

        foreach (var startup in startups)
            startup.Configure(app);
        app.UseRouting();
        foreach (var routeProvider in app.Services.GetServices<IRouteProvider>())
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");

        return app;
    }

    /// <summary>
    /// Creates the missing tables, seeds a fresh store, then installs the plug-in or updates it when its version changed
    /// </summary>
    public static async Task InitializeAsync(WebApplication app)
    {
        var dataProvider = app.Services.GetRequiredService<INopDataProvider>();
        await using (var db = dataProvider.CreateDataContext())
        {
            await db.ExecuteAsync("PRAGMA journal_mode=WAL;");
            // Tables are made straight from every concrete BaseEntity type with CreateIfNotExists,
            // so a table that already exists keeps its columns; nopCommerce builds its schema
            // through migrations instead.
            foreach (var entityType in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity)) && !type.IsAbstract))
                typeof(NopHost).GetMethod(nameof(CreateTable), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(entityType).Invoke(null, [db]);
        }

        using var scope = app.Services.CreateScope();
        await new InstallationService(scope.ServiceProvider).SeedAsync();

        var pluginsInfo = app.Services.GetRequiredService<PluginsInfo>();
        foreach (var descriptor in pluginsInfo.PluginDescriptors)
        {
            var plugin = (IPlugin)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, descriptor.PluginType);
            // Each plug-in found that is not installed is installed at start with no admin step,
            // unlike nopCommerce, where an administrator installs it from the plug-in list.
            if (!descriptor.Installed)
            {
                ApplyUpMigrations(scope.ServiceProvider, MigrationProcessType.Installation);
                await plugin.InstallAsync();
                pluginsInfo.SetInstalled(descriptor, descriptor.Version);
            }
            else if (descriptor.InstalledVersion != descriptor.Version)
            {
                ApplyUpMigrations(scope.ServiceProvider, MigrationProcessType.Update);
                await plugin.UpdateAsync(descriptor.InstalledVersion, descriptor.Version);
                pluginsInfo.SetInstalled(descriptor, descriptor.Version);
            }
        }
    }

    /// <summary>
    /// Uninstalls the plug-in as the admin's plug-in list does: its UninstallAsync, then its migrations down
    /// </summary>
    public static async Task UninstallPluginAsync(IServiceProvider services, PluginDescriptor descriptor)
    {
        using var scope = services.CreateScope();
        var plugin = (IPlugin)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, descriptor.PluginType);
        await plugin.UninstallAsync();

        var runner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
        foreach (var migration in GetMigrations(scope.ServiceProvider).OrderByDescending(migration => migration.Version))
            if (runner.VersionLoader.VersionInfo.HasAppliedMigration(migration.Version))
                runner.ApplyMigrationDown(migration, false);

        services.GetRequiredService<PluginsInfo>().SetInstalled(descriptor, null);
    }

    #region Utilities

    private static void CreateTable<TEntity>(DataContext db) where TEntity : BaseEntity
    {
        db.CreateTable<TEntity>(tableOptions: TableOptions.CreateIfNotExists);
    }

    private static IEnumerable<INopStartup> GetStartups() =>
        PluginAssembly.GetTypes().Where(type => typeof(INopStartup).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (INopStartup)Activator.CreateInstance(type));

    private static IEnumerable<FluentMigrator.Infrastructure.IMigrationInfo> GetMigrations(IServiceProvider services) =>
        services.GetRequiredService<IMigrationInformationLoader>().LoadMigrations().Values;

    private static void ApplyUpMigrations(IServiceProvider services, MigrationProcessType processType)
    {
        var runner = (MigrationRunner)services.GetRequiredService<IMigrationRunner>();
        foreach (var migration in GetMigrations(services).OrderBy(migration => migration.Version))
        {
            var attribute = migration.Migration.GetType().GetCustomAttribute<NopMigrationAttribute>();
            //no transaction: SQLite locks the whole file, and a migration may write through the data provider's own connection
            if (attribute?.TargetMigrationProcess == processType && !runner.VersionLoader.VersionInfo.HasAppliedMigration(migration.Version))
                runner.ApplyMigrationUp(migration, false);
        }
    }

    #endregion
}
