/*
 * Customer-name string helpers: split at the first space, pick the first non-blank candidate, or
 * show an em dash for blank values.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// FirstName / LastName derivation from a full name or billing/shipping
/// sources.
/// </summary>
public static class NameHelper
{
    public static (string? FirstName, string? LastName) Split(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return (null, null);

        // Example: "  Ann  Marie Lee " gives ("Ann", "Marie Lee"); count 2 keeps everything after
        // the first space as the last name.
        var parts = fullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return parts.Length == 1 ? (parts[0], null) : (parts[0], parts[1]);
    }

    public static string? FirstNotEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    public static string OrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }
}
