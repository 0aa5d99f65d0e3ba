using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// Static information about pipeline steps.
/// </summary>
public static class MigrationSteps
{
    private static readonly Dictionary<MigrationStepType, StepRequirement> _requirements = new()
    {
        [MigrationStepType.Store] = StepRequirement.WooCommerce,
        [MigrationStepType.Categories] = StepRequirement.WooCommerce,
        [MigrationStepType.Brands] = StepRequirement.WooCommerce,
        [MigrationStepType.Products] = StepRequirement.WooCommerce,
        [MigrationStepType.Inventory] = StepRequirement.WooCommerce,
        [MigrationStepType.Reviews] = StepRequirement.WooCommerce,
        [MigrationStepType.Customers] = StepRequirement.WooCommerce,
        [MigrationStepType.Coupons] = StepRequirement.WooCommerce,
        [MigrationStepType.Orders] = StepRequirement.WooCommerce,
        [MigrationStepType.Pages] = StepRequirement.WordPressContent,
        [MigrationStepType.Posts] = StepRequirement.WordPressContent,
        [MigrationStepType.Policies] = StepRequirement.WordPressContent,
        [MigrationStepType.Menus] = StepRequirement.WordPressAuth,
        [MigrationStepType.Redirects] = StepRequirement.None,
        [MigrationStepType.ProductMeta] = StepRequirement.WooCommerce,
        [MigrationStepType.Undo] = StepRequirement.None,
        [MigrationStepType.Clear] = StepRequirement.None
    };

    public static StepRequirement GetRequirement(MigrationStepType stepType)
        => _requirements.TryGetValue(stepType, out var requirement) ? requirement : StepRequirement.None;

    /// <summary>
    /// Steps shown as checkboxes in the Start panel, in pipeline order. Store is mandatory
    /// (every run begins with it) and Undo/Clear are internal pipelines, so they are excluded.
    /// </summary>
    public static IList<MigrationStepType> GetSelectableSteps()
        => Enum.GetValues<MigrationStepType>()
            .Where(type => type is not (MigrationStepType.Store or MigrationStepType.Undo or MigrationStepType.Clear))
            .OrderBy(type => (int)type)
            .ToList();

    /// <summary>
    /// Whether a step is enabled by the content-selection settings, mirroring how the
    /// pipeline executor skips disabled steps. Inventory is only usable as a standalone step
    /// (product import covers it otherwise).
    /// </summary>
    public static bool IsSelectedBySettings(WooCommerceMigrationSettings settings, MigrationStepType stepType)
        => stepType switch
        {
            MigrationStepType.Categories => settings.ImportCategories,
            MigrationStepType.Brands => settings.ImportBrands && settings.BrandMode != BrandMode.None,
            MigrationStepType.Products => settings.ImportProducts,
            MigrationStepType.Inventory => settings.ImportInventory && !settings.ImportProducts,
            MigrationStepType.Reviews => settings.ImportReviews,
            MigrationStepType.Customers => settings.ImportCustomers,
            MigrationStepType.Coupons => settings.ImportCoupons,
            MigrationStepType.Orders => settings.ImportOrders,
            MigrationStepType.Pages => settings.ImportPages,
            MigrationStepType.Posts => settings.ImportPosts,
            MigrationStepType.Policies => settings.ImportPolicies,
            MigrationStepType.Menus => settings.ImportMenus,
            MigrationStepType.Redirects => settings.ImportRedirects,
            MigrationStepType.ProductMeta => settings.ImportProductMeta,
            _ => false
        };
}
