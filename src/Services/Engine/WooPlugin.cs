namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Engine;

/// <summary>
/// Folder names of WordPress plugins
/// </summary>
public static class WooPlugin
{
    public const string Redirection = "redirection";
}
