namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How images inside content are handled.
/// </summary>
public enum ContentImagesMode
{
    Download = 10,
    KeepLinks = 20
}
