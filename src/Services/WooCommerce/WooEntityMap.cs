namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// nopCommerce entity names of content files
/// </summary>
public static class WooEntityMap
{
    public const string Picture = "Picture";
}
