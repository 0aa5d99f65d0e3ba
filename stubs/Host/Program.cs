// Stand-in for the nopCommerce web application: loads the plug-in, installs it on first start and serves its admin pages;
// started with the setting "uninstall" true, it uninstalls the installed plug-in and ends instead.
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Plugins;
using Nop.Web;

var app = NopHost.Build(args);
if (app.Configuration.GetValue<bool>("uninstall"))
{
    foreach (var descriptor in app.Services.GetRequiredService<PluginsInfo>().PluginDescriptors.Where(descriptor => descriptor.Installed).ToList())
        await NopHost.UninstallPluginAsync(app.Services, descriptor);
    return;
}
await NopHost.InitializeAsync(app);
await app.RunAsync();
