/*
 * Holds the JSON field names of WooCommerce orders and of their line, tax, shipping, fee and
 * coupon lists as constants; several constants share one value.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce order fields
/// </summary>
public static class WooFieldNames
{
    public const string Id = "id";
    public const string Number = "number";
    public const string Status = "status";
    public const string Currency = "currency";
    /// <summary>
    /// Same text as Currency, so either constant reads the one "currency" field.
    /// </summary>
    public const string CurrencyCode = "currency";
    public const string DateCreated = "date_created";
    public const string DateModified = "date_modified";
    public const string PricesIncludeTax = "prices_include_tax";
    public const string DiscountTotal = "discount_total";
    public const string DiscountTax = "discount_tax";
    public const string ShippingTotal = "shipping_total";
    public const string ShippingTax = "shipping_tax";
    public const string CartTax = "cart_tax";
    public const string Total = "total";
    public const string Tax = "total_tax";
    /// <summary>
    /// Same text as Tax; both name the "total_tax" field.
    /// </summary>
    public const string TotalTax = "total_tax";
    public const string Subtotal = "subtotal";
    public const string SubtotalTax = "subtotal_tax";
    public const string Billing = "billing";
    public const string Shipping = "shipping";
    public const string PaymentMethodTitle = "payment_method_title";
    public const string TransactionId = "transaction_id";
    public const string CustomerIpAddress = "customer_ip_address";
    public const string MetaData = "meta_data";
    public const string LineItems = "line_items";
    public const string TaxLines = "tax_lines";
    /// <summary>
    /// In the WooCommerce REST API, rate_percent and tax_total are fields of each tax_lines entry,
    /// not of the order itself.
    /// </summary>
    public const string TaxLineRatePercent = "rate_percent";
    public const string TaxTotal = "tax_total";
    public const string ShippingLines = "shipping_lines";
    /// <summary>
    /// method_title is read from each shipping_lines entry.
    /// </summary>
    public const string MethodTitle = "method_title";
    public const string FeeLines = "fee_lines";
    public const string CouponLines = "coupon_lines";
    /// <summary>
    /// In the WooCommerce REST API, code is the coupon code of each coupon_lines entry.
    /// </summary>
    public const string Code = "code";
    public const string HposEnabled = "hpos_enabled";
}
