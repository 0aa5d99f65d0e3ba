namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How WooCommerce tax classes are mapped.
/// </summary>
public enum TaxClassMode
{
    CreateTaxCategories = 10,
    UseDefault = 20
}
