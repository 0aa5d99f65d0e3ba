namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Constants;

/// <summary>
/// Key families and nopCommerce entity names of product pictures and variations
/// </summary>
public static class MigrationEntity
{
    public const string Attachment = "image";
    public const string Variation = "variation";
    public const string Product = "Product";
}
