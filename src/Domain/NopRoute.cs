namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// nopCommerce route names of standard menu pages, and the entity names of menu targets
/// </summary>
public static class NopRoute
{
    public const string Homepage = "Homepage";
    public const string CustomerInfo = "CustomerInfo";
    public const string ShoppingCart = "ShoppingCart";
    public const string CatalogCategories = "CatalogCategories";
    public const string Category = "Category";
    public const string Product = "Product";
    public const string ProductTag = "ProductTag";
    public const string Vendor = "Vendor";
    public const string Page = "Topic";
    public const string BlogPost = "BlogPost";
}
