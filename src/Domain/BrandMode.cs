namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How WooCommerce brands are imported.
/// </summary>
public enum BrandMode
{
    None = 0,
    Vendor = 10,
    Manufacturer = 20
}
