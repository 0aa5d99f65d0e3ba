// Stand-in for nopCommerce's Nop.Services.Plugins.LoadPluginsMode: which plug-ins a look-up returns.
namespace Nop.Services.Plugins;

public enum LoadPluginsMode
{
    InstalledOnly
}
