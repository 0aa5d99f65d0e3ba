/*
 * Holds the JSON field names read from WooCommerce products and variations when pictures and
 * attributes are imported.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Constants;

/// <summary>
/// WooCommerce product and variation fields read for pictures and attributes
/// </summary>
public static class Attr
{
    public const string Id = "id";
    public const string Name = "name";
    public const string Sku = "sku";
    public const string Price = "price";
    public const string StockQuantity = "stock_quantity";
    public const string Images = "images";
    public const string Src = "src";
    public const string Alt = "alt";
    /// <summary>
    /// The dotted names point into the nested image object of a variation, not at top-level fields.
    /// </summary>
    public const string ImageId = "image.id";
    public const string ImageSrc = "image.src";
    public const string ImageAlt = "image.alt";
    public const string ImageName = "image.name";
    public const string Attributes = "attributes";
    /// <summary>
    /// An attribute is keyed by its slug field, not by its id.
    /// </summary>
    public const string AttributeKey = "slug";
    public const string Variation = "variation";
    public const string Position = "position";
    public const string Options = "options";
    public const string Option = "option";
}
