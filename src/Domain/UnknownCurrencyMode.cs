namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// What happens when the shop currency is not in the store.
/// </summary>
public enum UnknownCurrencyMode
{
    UsePrimaryRate1 = 10,
    CreateCurrency = 20,
    FailStep = 30
}
