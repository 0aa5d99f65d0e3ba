namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Text starts that identify file contents
/// </summary>
public static class FileSignatures
{
    /// <summary>
    /// SVG documents
    /// </summary>
    public static class Svg
    {
        public const string Literal = "<svg";
        public const string Xml = "<?xml";
        public const string Doctype = "<!DOCTYPE";
    }
}
