/*
 * Numbers the kinds of source records. The values are stored as plain integers in the EntityTypeId
 * columns of staging and map rows.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Type of a WooCommerce/WordPress record in staging and in the migration map.
/// </summary>
public enum WooEntityType
{
    /// <summary>
    /// The values are persisted, so renumbering a member would make rows written earlier read as a
    /// different type; a new member needs a new number.
    /// </summary>
    Store = 1,
    Source = 2,
    Setting = 3,
    Category = 4,
    CategoryImage = 5,
    Tag = 6,
    Brand = 7,
    Attribute = 8,
    AttributeTerm = 9,
    Product = 10,
    ProductVariation = 11,
    ProductAttribute = 12,
    ProductAttributeCombination = 13,
    ProductMeta = 14,
    ProductReview = 15,
    PlaceholderProduct = 16,
    TierPrice = 17,
    TaxClass = 18,
    ShippingClass = 19,
    Download = 20,
    Customer = 21,
    CustomerAddress = 22,
    Coupon = 23,
    Order = 24,
    OrderLineItem = 25,
    OrderRefund = 26,
    OrderNote = 27,
    Shipment = 28,
    Page = 29,
    Policy = 30,
    Post = 31,
    PostCategory = 32,
    PostTag = 33,
    Comment = 34,
    Author = 35,
    Media = 36,
    SiteFile = 37,
    Menu = 38,
    MenuItem = 39,
    Route = 40,
    PluginRedirect = 41
}
