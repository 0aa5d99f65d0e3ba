namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WordPress page fields read by the policy step
/// </summary>
public static class PolicyPageFields
{
    public const string WpId = "id";
    public const string Link = "link";
}
