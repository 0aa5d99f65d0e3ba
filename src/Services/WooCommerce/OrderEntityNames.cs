namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// nopCommerce entity names of imported orders and order items
/// </summary>
public static class OrderEntityNames
{
    public const string Order = "Order";
    public const string OrderItem = "OrderItem";
}
