// Stand-in for a WooCommerce/WordPress shop: the HTTPS server, started from the command line or in-process by the tests.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace WooCommerce.Stub;

public sealed class WooShopServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private WooShopServer(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    /// <summary>The shop's site URL, e.g. https://localhost:5443.</summary>
    public string BaseUrl { get; }

    /// <summary>
    /// The folder make-cert.sh writes the localhost certificate to; callers trust it through SSL_CERT_DIR.
    /// </summary>
    public static string CertificateFolder => typeof(WooShopServer).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(attribute => attribute.Key == "CertificateFolder").Value;

    /// <summary>
    /// Builds the shop on the data file (shop.json beside the program when null); port null takes the --urls of args.
    /// </summary>
    public static WebApplication Build(string[] args, string dataFile, int? port = null)
    {
        var crt = Path.Combine(CertificateFolder, "localhost.crt");
        var key = Path.Combine(CertificateFolder, "localhost.key");
        if (!File.Exists(crt) || !File.Exists(key))
            throw new FileNotFoundException($"No shop certificate in {CertificateFolder}: run stubs/WooCommerce/make-cert.sh first.", crt);

        var certificate = X509Certificate2.CreateFromPemFile(crt, key);
        var api = new ShopApi(dataFile ?? Path.Combine(AppContext.BaseDirectory, "shop.json"));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (port.HasValue)
            builder.Logging.ClearProviders();

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
            if (port.HasValue)
                kestrel.ListenLocalhost(port.Value, listen => listen.UseHttps());
        });

        var app = builder.Build();
        app.Run(api.HandleAsync);
        return app;
    }

    /// <summary>
    /// Starts the shop on a free loopback port over HTTPS.
    /// </summary>
    public static async Task<WooShopServer> StartAsync(string dataFile = null)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var app = Build([], dataFile, port);
        await app.StartAsync();
        return new WooShopServer(app, $"https://localhost:{port}");
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
