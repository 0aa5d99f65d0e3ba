// Stand-in for nopCommerce's Nop.Core.Domain.Discounts.Discount: a discount or coupon and how often it may be used.
using System;
using LinqToDB.Mapping;

namespace Nop.Core.Domain.Discounts;

public partial class Discount : BaseEntity
{
    public string Name { get; set; }
    public string AdminComment { get; set; }
    public int DiscountTypeId { get; set; }
    public bool UsePercentage { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal? MaximumDiscountAmount { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public bool RequiresCouponCode { get; set; }
    public string CouponCode { get; set; }
    public bool IsCumulative { get; set; }
    public int DiscountLimitationId { get; set; }
    public int LimitationTimes { get; set; }
    public int? MaximumDiscountedQuantity { get; set; }
    public bool AppliedToSubCategories { get; set; }
    public bool IsActive { get; set; }
    public int? VendorId { get; set; }

    [NotColumn]
    public DiscountType DiscountType
    {
        get => (DiscountType)DiscountTypeId;
        set => DiscountTypeId = (int)value;
    }

    [NotColumn]
    public DiscountLimitationType DiscountLimitation
    {
        get => (DiscountLimitationType)DiscountLimitationId;
        set => DiscountLimitationId = (int)value;
    }
}

/// <summary>
/// nopCommerce numbers these 20, 2, 5 and 10.
/// </summary>
public enum DiscountType
{
    AssignedToOrderSubTotal = 0,
    AssignedToSkus = 1,
    AssignedToCategories = 2,
    AssignedToShipping = 3
}

/// <summary>
/// nopCommerce numbers these 0, 15 and 25.
/// </summary>
public enum DiscountLimitationType
{
    Unlimited = 0,
    NTimesOnly = 1,
    NTimesPerCustomer = 2
}
