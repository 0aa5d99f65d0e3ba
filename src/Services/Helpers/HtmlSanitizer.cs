namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// Removes scripts and unsafe markup from imported HTML with the HtmlSanitizer package's default rules.
/// </summary>
public static class HtmlSanitizer
{
    private static readonly Ganss.Xss.HtmlSanitizer _sanitizer = new();

    public static string Sanitize(string html) => _sanitizer.Sanitize(html);
}
