// Stand-in for nopCommerce's Nop.Services.Plugins.PluginService: the plug-ins the host loaded and which of them are installed.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Nop.Services.Plugins;

public partial class PluginService : IPluginService
{
    protected readonly PluginsInfo _pluginsInfo;

    public PluginService(PluginsInfo pluginsInfo)
    {
        _pluginsInfo = pluginsInfo;
    }

    public virtual Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
    {
        // Filters only by system name, plug-in type and installed state. nopCommerce's service can
        // also filter by customer, store and group.
        var descriptor = _pluginsInfo.PluginDescriptors.FirstOrDefault(plugin =>
            plugin.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)
            && typeof(TPlugin).IsAssignableFrom(plugin.PluginType)
            && (loadMode != LoadPluginsMode.InstalledOnly || plugin.Installed));

        return Task.FromResult(descriptor);
    }
}
