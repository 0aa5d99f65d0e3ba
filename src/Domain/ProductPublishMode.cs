namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Which imported products are published.
/// </summary>
public enum ProductPublishMode
{
    AsInWooCommerce = 10,
    AllPublished = 20,
    AllUnpublished = 30
}
