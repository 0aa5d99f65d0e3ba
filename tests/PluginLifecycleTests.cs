/*
 * Drives the plugin's install, reinstall, uninstall and upgrade through a real test host. Each
 * test starts a fresh host, which installs the plugin on its first start, and then inspects
 * settings, the watchdog schedule task, localized resources, GenericAttribute rows or the database
 * schema. The upgrade test lowers the installed version recorded in the host's plugins.json and
 * restarts, so the update path runs on the next start while the stored settings must survive.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit;
using BrandMode = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain.BrandMode;
using MigrationRun = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain.MigrationRun;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web;
using Xunit;

namespace Tests;

public class PluginLifecycleTests
{
    /// <summary>
    /// Reads the watchdog tasks in a scope of its own, so callers can check the table after other
    /// scopes or the host have changed it.
    /// </summary>
    private static async Task<ScheduleTask[]> GetWatchdogTasksAsync(TestHost host)
    {
        await using var scope = host.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().Table
            .Where(task => task.Type == WooCommerceMigrationDefaults.WatchdogTask.TypeName).ToArray();
    }

    [Fact]
    public async Task FirstStartInstallsThePlugin()
    {
        await using var host = await TestHost.StartAsync();
        await using var scope = host.CreateScope();

        var settings = await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<WooCommerceMigrationSettings>();
        // Version 100 and the defaults below show install saved a new settings object; the plugin
        // starts disabled.
        Assert.Equal(100, settings.Version);
        Assert.False(settings.Enabled);
        Assert.Equal(100, settings.ApiPageSize);
        Assert.Equal(BrandMode.Vendor, settings.BrandMode);

        var task = Assert.Single(await GetWatchdogTasksAsync(host));
        Assert.Equal(300, task.Seconds);
        // The stored type name has to resolve through the task runner, otherwise the schedule
        // entry could not be run.
        Assert.NotNull(TaskRunner.ResolveTaskType(task.Type));

        Assert.Empty(scope.ServiceProvider.GetRequiredService<IRepository<MigrationRun>>().Table);
        // The resource is a format string with a run number placeholder; formatting it with 7
        // checks both that it was installed and its text.
        Assert.Equal("Run #7 started.", string.Format(await scope.ServiceProvider.GetRequiredService<ILocalizationService>()
            .GetResourceAsync(WooCommerceMigrationDefaults.ResourcePrefix + "Run.Started"), 7));
    }

    [Fact]
    public async Task InstallingTwiceKeepsOneTask()
    {
        await using var host = await TestHost.StartAsync();
        // The host already installed the plugin at start, so this second InstallAsync must not add
        // another watchdog task.
        await using (var scope = host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<WooCommerceMigrationPlugin>().InstallAsync();

        Assert.Single(await GetWatchdogTasksAsync(host));
    }

    [Fact]
    public async Task UninstallRemovesWhatInstallStored()
    {
        await using var host = await TestHost.StartAsync();
        await using var scope = host.CreateScope();
        var attributes = scope.ServiceProvider.GetRequiredService<IRepository<GenericAttribute>>();
        // Seeds a run lock attribute so the test can show uninstall clears it; the whole attribute
        // table must be empty afterwards.
        await attributes.InsertAsync(new GenericAttribute { KeyGroup = "Store", EntityId = 1, Key = WooCommerceMigrationDefaults.RunLockKey, Value = "1" });

        var descriptor = host.App.Services.GetRequiredService<PluginsInfo>().PluginDescriptors.Single();
        // Uninstalls through the host's plugin path, which also marks the descriptor as not
        // installed.
        await NopHost.UninstallPluginAsync(host.App.Services, descriptor);

        Assert.False(descriptor.Installed);
        Assert.Empty(attributes.Table);
        Assert.Empty(await GetWatchdogTasksAsync(host));
        // Settings are matched by the lower-cased class name prefix their keys are stored under.
        Assert.DoesNotContain(scope.ServiceProvider.GetRequiredService<IRepository<Setting>>().Table,
            setting => setting.Name.StartsWith("woocommercemigrationsettings."));
        var key = WooCommerceMigrationDefaults.ResourcePrefix + "Run.Started";
        // A missing resource comes back as its own key, so getting the key back shows the resource
        // was deleted.
        Assert.Equal(key, await scope.ServiceProvider.GetRequiredService<ILocalizationService>().GetResourceAsync(key));
    }

    [Fact]
    public async Task ANewVersionRunsTheUpdateAndKeepsTheSettings()
    {
        await using var host = await TestHost.StartAsync();
        await using (var scope = host.CreateScope())
        {
            var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<WooCommerceMigrationSettings>();
            settings.ApiPageSize = 50;
            // Only ApiPageSize is saved, so the update can be shown to keep a value changed after
            // install.
            await settingService.SaveSettingAsync(settings, s => s.ApiPageSize);
        }

        //the installed version is older than plugin.json's
        var installedPlugins = Path.Combine(host.Directory, "plugins.json");
        // Plain text replace: it only changes the file while the installed version is written
        // there as "1.00".
        File.WriteAllText(installedPlugins, File.ReadAllText(installedPlugins).Replace("\"1.00\"", "\"0.90\""));
        await host.RestartAsync();

        await using (var scope = host.CreateScope())
        {
            var descriptor = host.App.Services.GetRequiredService<PluginsInfo>().PluginDescriptors.Single();
            // After the restart the update has run and raised InstalledVersion to the descriptor's
            // version.
            Assert.Equal(descriptor.Version, descriptor.InstalledVersion);

            var settings = await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<WooCommerceMigrationSettings>();
            Assert.Equal(50, settings.ApiPageSize);
            // The changed page size survives the update and the settings version is still 100.
            Assert.Equal(100, settings.Version);

            //the update migration indexed the map
            await using var connection = new SqliteConnection($"Data Source={Path.Combine(host.Directory, "nop.db")}");
            connection.Open();
            using var command = connection.CreateCommand();
            // sqlite_master lists each index by name, so a count of 1 shows the update created the
            // map index; SQLite returns the count as a long.
            command.CommandText = "select count(*) from sqlite_master where type = 'index' and name = 'IX_MigrationMap_Store_SourceId'";
            Assert.Equal(1L, command.ExecuteScalar());
        }
    }
}
