// Stand-in for nopCommerce's Nop.Services.Plugins.IPluginService: looks up the plug-ins the host loaded.
using System.Threading.Tasks;

namespace Nop.Services.Plugins;

public partial interface IPluginService
{
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
}
