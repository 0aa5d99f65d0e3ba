namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Mode of a migration run.
/// </summary>
public enum MigrationRunMode
{
    Import = 10,
    DryRun = 20,
    Undo = 30,
    Clear = 40
}
