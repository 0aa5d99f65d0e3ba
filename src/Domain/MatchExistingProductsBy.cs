namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How a WooCommerce product finds an existing nopCommerce product.
/// </summary>
public enum MatchExistingProductsBy
{
    None = 0,
    Sku = 10,
    Slug = 20
}
