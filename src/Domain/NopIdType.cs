namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// nopCommerce entity names of menus in the map
/// </summary>
public static class NopIdType
{
    public const string Menu = "Menu";
    public const string MenuItem = "MenuItem";
}
