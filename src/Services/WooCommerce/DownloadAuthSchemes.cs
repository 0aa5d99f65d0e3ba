namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Authentication schemes of downloads
/// </summary>
public static class DownloadAuthSchemes
{
    public const string Basic = "Basic";
}
