/*
 * Holds six WooCommerce order status values as lowercase constants, among them the two draft
 * states auto-draft and checkout-draft.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce order statuses
/// </summary>
public static class WooOrderStatuses
{
    public const string AutoDraft = "auto-draft";
    public const string CheckoutDraft = "checkout-draft";
    public const string Cancelled = "cancelled";
    public const string Failed = "failed";
    public const string Refunded = "refunded";
    public const string Trash = "trash";
}
