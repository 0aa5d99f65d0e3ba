// Stand-in for nopCommerce's Nop.Core.Domain.Catalog.TierPrice: a product price from a quantity, store and period on.
using System;

namespace Nop.Core.Domain.Catalog;

public partial class TierPrice : BaseEntity
{
    public int ProductId { get; set; }
    public int StoreId { get; set; }
    public int? CustomerRoleId { get; set; }
    public int Quantity { get; set; }
    public decimal Price { get; set; }
    public DateTime? StartDateTimeUtc { get; set; }
    public DateTime? EndDateTimeUtc { get; set; }
}
