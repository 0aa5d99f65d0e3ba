namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How a scheduled sale price is imported.
/// </summary>
public enum ScheduledSaleMode
{
    TierPrice = 10,
    CurrentPriceOnly = 20
}
