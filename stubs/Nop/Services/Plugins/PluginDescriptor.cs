// Stand-in for nopCommerce's Nop.Services.Plugins.PluginDescriptor: a plug-in as its plugin.json describes it, and whether it is installed.
using System;

namespace Nop.Services.Plugins;

public partial class PluginDescriptor
{
    public string SystemName { get; set; }

    public string Version { get; set; }

    /// <summary>
    /// Gets or sets the plug-in class (not read from plugin.json)
    /// </summary>
    public Type PluginType { get; set; }

    /// <summary>
    /// Gets or sets the version installed, null when the plug-in is not installed (kept in the host's App_Data/plugins.json)
    /// </summary>
    public string InstalledVersion { get; set; }

    public bool Installed => InstalledVersion != null;
}
