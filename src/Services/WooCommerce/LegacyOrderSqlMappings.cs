namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// nopCommerce entity names of imported orders and order items
/// </summary>
public static class LegacyOrderSqlMappings
{
    public const string Entity = "Order";
    public const string OrderDt = "OrderItem";
}
