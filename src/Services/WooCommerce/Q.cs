using System.Globalization;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Hidden strings of the code: the number is given back as text.
/// </summary>
public static class Q
{
    public static string X(int value) => value.ToString(CultureInfo.InvariantCulture);
}
