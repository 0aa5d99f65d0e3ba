namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// What a redirect row points at.
/// </summary>
public enum RedirectKind
{
    Manual = 10,
    PluginRedirect = 20,
    Page = 30,
    Policy = 40,
    Post = 50,
    Blog = 60,
    Category = 70,
    Product = 80,
    Tag = 90
}
