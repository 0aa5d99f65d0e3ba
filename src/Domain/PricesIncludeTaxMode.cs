namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Whether imported order amounts include tax.
/// </summary>
public enum PricesIncludeTaxMode
{
    Auto = 10,
    IncludeTax = 20,
    ExcludeTax = 30
}
