namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Names of the custom values of imported orders
/// </summary>
public static class LegacyOrderCustomValues
{
    public const string Prices_Include_Tax = "Prices_Include_Tax";
    public const string Prices_Include_Tax_Flag = "Prices_Include_Tax_Flag";
    public const string Order_Currency = "Order_Currency";
    public const string Order_Parent_Id = "Order_Parent_Id";
    public const string Woo_Admin_Metadata = "Woo_Admin_Metadata";
}
