namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce address fields
/// </summary>
public static class PhpSerializedFields
{
    public const string AddressIndex1 = "address_1";
}
