namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// nopCommerce entity names in the map and in URL records
/// </summary>
public static class NopEntityNames
{
    public const string Category = "Category";
    public const string CategoryImage = "Picture";
    public const string Product = "Product";
    public const string Combination = "ProductAttributeCombination";
}
