namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// A step of the migration pipeline; values run in pipeline order and stay below 64 (one bit each in the run's steps mask).
/// </summary>
public enum MigrationStepType
{
    Store = 1,
    Categories = 2,
    Brands = 3,
    Products = 4,
    Inventory = 5,
    Reviews = 6,
    Customers = 7,
    Coupons = 8,
    Orders = 9,
    Pages = 10,
    Posts = 11,
    Policies = 12,
    Menus = 13,
    Redirects = 14,
    ProductMeta = 15,
    Undo = 16,
    Clear = 17
}
