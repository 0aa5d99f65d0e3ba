namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Status of a migration run (30 and 40 are the completed ones).
/// </summary>
public enum MigrationRunStatus
{
    Created = 10,
    Running = 20,
    Completed = 30,
    CompletedWithErrors = 40,
    Paused = 50,
    Interrupted = 60,
    Failed = 70,
    Cancelled = 80
}
