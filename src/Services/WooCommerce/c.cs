namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Hidden strings of the code: the text is given back as written.
/// </summary>
public static class c
{
    public static string a(string value) => value;
}
