namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce address fields
/// </summary>
public static class WooAddressFields
{
    public const string Address1 = "address_1";
}
