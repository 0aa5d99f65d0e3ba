namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Custom order number of imported orders.
/// </summary>
public enum OrderNumberMode
{
    WooCommerceNumber = 10,
    Prefixed = 20,
    NopGenerated = 30
}
