using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web;
using Xunit;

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

    public async ValueTask DisposeAsync()
    {
        await StopAppAsync();
        System.IO.Directory.Delete(Directory, true);
    }
}
