// Stand-in for nopCommerce's Nop.Services.Plugins.IPlugin: what the host calls on a plug-in.
using System.Threading.Tasks;

namespace Nop.Services.Plugins;

public partial interface IPlugin
{
    string GetConfigurationPageUrl();

    Task InstallAsync();

    Task UninstallAsync();

    Task UpdateAsync(string currentVersion, string targetVersion);
}
