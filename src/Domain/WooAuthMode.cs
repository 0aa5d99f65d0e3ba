namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How requests to the WooCommerce REST API are authenticated.
/// </summary>
public enum WooAuthMode
{
    BasicHeader = 10,
    QueryString = 20,
    OAuth1 = 30
}
