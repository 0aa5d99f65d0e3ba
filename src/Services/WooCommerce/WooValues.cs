namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce field values
/// </summary>
public static class WooValues
{
    /// <summary>
    /// Product types
    /// </summary>
    public static class Type
    {
        public const string Variable = "variable";
    }
}
