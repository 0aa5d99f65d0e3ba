// Stand-in for nopCommerce's discount links (Nop.Core.Domain.Discounts): the products and categories a discount applies to, and its uses.
using System;

namespace Nop.Core.Domain.Discounts;

public partial class DiscountProductMapping : BaseEntity
{
    public int DiscountId { get; set; }
    public int EntityId { get; set; }
}

public partial class DiscountCategoryMapping : BaseEntity
{
    public int DiscountId { get; set; }
    public int EntityId { get; set; }
}

public partial class DiscountUsageHistory : BaseEntity
{
    public int DiscountId { get; set; }
    public int OrderId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
