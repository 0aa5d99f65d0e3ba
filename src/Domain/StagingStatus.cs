namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Status of a staging row.
/// </summary>
public enum StagingStatus
{
    Pending = 10,
    Loaded = 20,
    Skipped = 30,
    Failed = 40
}
