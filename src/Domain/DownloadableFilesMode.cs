namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// How the files of downloadable products are imported.
/// </summary>
public enum DownloadableFilesMode
{
    LinkToOldUrl = 10,
    DownloadFiles = 20
}
