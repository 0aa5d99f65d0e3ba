namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Paths of the WordPress site
/// </summary>
public static class WooCommerceUrls
{
    public const string AdminPath = "/wp-admin/";
}
