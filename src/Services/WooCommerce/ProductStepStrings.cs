/*
 * Holds the product field keys and the English warning texts of the product step as constants.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce product fields and messages of the product step
/// </summary>
public static class ProductStepStrings
{
    public const string Id = "id";
    public const string Sku = "sku";
    public const string Slug = "slug";
    public const string Status = "status";
    public const string StatusPublished = "publish";
    public const string ShippingClass = "shippingclass";
    public const string StagingShippingClassSkipped = "Shipping classes could not be read and are not imported: ";
    /// <summary>
    /// Unit opens a quoted unit name and either message closes it: with "oz" it reads "Unit 'oz' is
    /// not supported for weights; values are imported unconverted."
    /// </summary>
    public const string Unit = "Unit '";
    public const string UnitNotSupported = "' is not supported for weights; values are imported unconverted.";
    public const string DimensionNotSupported = "' is not supported for dimensions; values are imported unconverted.";
}
