namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Authentication schemes of downloads
/// </summary>
public static class MigrationValidationHints
{
    public const string BasicAuth = "Basic";
}
