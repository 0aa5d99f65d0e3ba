// Stand-in for nopCommerce's shipping types (Nop.Core.Domain.Shipping): shipments, their items, shipping states, warehouses.
using System;

namespace Nop.Core.Domain.Shipping;

public partial class Shipment : BaseEntity
{
    public int OrderId { get; set; }
    public string TrackingNumber { get; set; }
    public decimal? TotalWeight { get; set; }
    public DateTime? ShippedDateUtc { get; set; }
    public DateTime? DeliveryDateUtc { get; set; }
    public string AdminComment { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public partial class ShipmentItem : BaseEntity
{
    public int ShipmentId { get; set; }
    public int OrderItemId { get; set; }
    public int Quantity { get; set; }
    public int WarehouseId { get; set; }
}

/// <summary>
/// nopCommerce numbers these 10, 20, 25 and 30, with Delivered as 40, not 1 to 4.
/// </summary>
public enum ShippingStatus
{
    ShippingNotRequired = 1,
    NotYetShipped = 2,
    PartiallyShipped = 3,
    Shipped = 4
}

public partial class Warehouse : BaseEntity
{
    public string Name { get; set; }
}
