// Stand-in for nopCommerce's Nop.Core.Domain.Catalog.StockQuantityHistory: one recorded change of a product's stock.
using System;

namespace Nop.Core.Domain.Catalog;

public partial class StockQuantityHistory : BaseEntity
{
    public int ProductId { get; set; }
    public int? CombinationId { get; set; }
    public int WarehouseId { get; set; }
    public int QuantityAdjustment { get; set; }
    public int StockQuantity { get; set; }
    public string Message { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
