namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Which log lines a run keeps.
/// </summary>
public enum MigrationLogMode
{
    All = 10
}
