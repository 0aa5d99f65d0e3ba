/*
 * Names the nopCommerce entity kinds a redirect can point to, as string constants.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Engine;

/// <summary>
/// nopCommerce entity names of redirect targets
/// </summary>
public static class NopEntityName
{
    public const string Category = "Category";
    /// <summary>
    /// Pages are stored as nopCommerce topics and posts as blog posts, so these values differ from
    /// their constant names.
    /// </summary>
    public const string Page = "Topic";
    public const string Post = "BlogPost";
    public const string Product = "Product";
    public const string ProductTag = "ProductTag";
    public const string Redirect = "MigrationRedirect";
}
