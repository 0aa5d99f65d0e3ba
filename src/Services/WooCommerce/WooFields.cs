/*
 * Holds WooCommerce product field names and the modified_after query parameter of the inventory
 * step; each constant is named exactly as its value.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce product fields and query parameters read by the inventory step
/// </summary>
public static class WooFields
{
    public const string id = "id";
    public const string type = "type";
    public const string parent_id = "parent_id";
    public const string external_url = "external_url";
    public const string manage_stock = "manage_stock";
    public const string stock_quantity = "stock_quantity";
    public const string stock_status = "stock_status";
    public const string backorders = "backorders";
    /// <summary>
    /// In the WooCommerce REST API, variations lists the child ids of a variable product.
    /// </summary>
    public const string variations = "variations";
    public const string modified_after = "modified_after";
}
