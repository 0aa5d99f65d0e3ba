namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How external (affiliate) products are imported.
/// </summary>
public enum ExternalProductsMode
{
    NonPurchasable = 10,
    Skip = 20
}
