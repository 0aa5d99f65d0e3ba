namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// Where a redirect match was found.
/// </summary>
public enum RedirectSource
{
    Row = 10,
    Path = 20,
    Pattern = 30
}
