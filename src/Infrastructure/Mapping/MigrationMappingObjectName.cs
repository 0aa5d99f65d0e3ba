namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Infrastructure.Mapping;

/// <summary>
/// nopCommerce entity names of blog content in the map
/// </summary>
public static class MigrationMappingObjectName
{
    public const string BlogPost = "BlogPost";
    public const string BlogComment = "BlogComment";
    public const string Customer = "Customer";
    public const string Picture = "Picture";
    public const string None = "";
}
