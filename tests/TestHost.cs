using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Web;
using WooCommerce.Stub;
using Xunit;
using WooCommerceMigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

//the host publishes its services through one static engine context, so tests run one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The host started in the test process on a temporary SQLite file, as its Program does: build, initialize (install/update), run
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private TestHost(string directory)
    {
        Directory = directory;
    }

    /// <summary>
    /// Gets the folder of the SQLite file and the installed plug-ins list
    /// </summary>
    public string Directory { get; }

    public WebApplication App { get; private set; }

    public HttpClient Client { get; private set; }

    /// <summary>
    /// Starts the host on a new temporary database
    /// </summary>
    public static async Task<TestHost> StartAsync()
    {
        var host = new TestHost(Path.Combine(Path.GetTempPath(), "nop-test-" + Guid.NewGuid().ToString("N")));
        await host.StartAppAsync();
        return host;
    }

    private async Task StartAppAsync()
    {
        App = NopHost.Build(["--urls", "http://127.0.0.1:0", "--DataFile", Path.Combine(Directory, "nop.db")]);
        await NopHost.InitializeAsync(App);
        await App.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri(App.Urls.First()) };
    }

    private async Task StopAppAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Stops the host and starts it again on the same database
    /// </summary>
    public async Task RestartAsync()
    {
        await StopAppAsync();
        await StartAppAsync();
    }

    public AsyncServiceScope CreateScope() => App.Services.CreateAsyncScope();

    /// <summary>
    /// Loads the settings of all stores, changes and saves them
    /// </summary>
    public async Task<TSettings> SetAsync<TSettings>(Action<TSettings> change) where TSettings : ISettings, new()
    {
        await using var scope = CreateScope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<TSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        return settings;
    }

    /// <summary>The shop stand-in's consumer key and secret</summary>
    public const string ConsumerKey = "ck_fernwood0a1b2c3d4e5f60718293a4b5c6d7e8f9", ConsumerSecret = "cs_fernwood9f8e7d6c5b4a39281706f5e4d3c2b1a0";

    /// <summary>
    /// Enables the plug-in on the shop stand-in with its consumer key and WordPress user, and the given changes
    /// </summary>
    public Task<WooCommerceMigrationSettings> ConnectAsync(WooShopServer shop, Action<WooCommerceMigrationSettings> change = null) =>
        SetAsync<WooCommerceMigrationSettings>(settings =>
        {
            settings.Enabled = true;
            settings.SiteUrl = shop.BaseUrl;
            settings.ConsumerKey = ConsumerKey;
            settings.ConsumerSecret = ConsumerSecret;
            settings.WordPressUsername = "shopadmin";
            settings.WordPressApplicationPassword = "Fern 2025 Wood Shop Test Pass";
            change?.Invoke(settings);
        });

    public async Task<T[]> GetAllAsync<T>() where T : BaseEntity
    {
        await using var scope = CreateScope();
        return scope.ServiceProvider.GetRequiredService<IRepository<T>>().Table.ToArray();
    }

    /// <summary>
    /// Waits until the run has finished (or is as <paramref name="until"/> asks) and the runner let go of it
    /// </summary>
    public async Task<MigrationRun> WaitForRunAsync(int runId, Func<MigrationRun, bool> until = null)
    {
        for (var attempt = 0; attempt < 3000; attempt++)
        {
            await using var scope = CreateScope();
            var run = await scope.ServiceProvider.GetRequiredService<MigrationRunService>().GetRunByIdAsync(runId);
            if ((until?.Invoke(run) ?? run.FinishedOnUtc != null) && !await scope.ServiceProvider.GetRequiredService<MigrationJobRunner>().IsRunningAsync())
                return run;
            await Task.Delay(100);
        }

        throw new TimeoutException($"Run {runId} did not end.");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAppAsync();
        System.IO.Directory.Delete(Directory, true);
    }
}
