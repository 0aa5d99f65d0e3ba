namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Status of a step of a run.
/// </summary>
public enum MigrationStepStatus
{
    Pending = 10,
    Extracting = 20,
    Extracted = 30,
    Loading = 40,
    Completed = 50,
    CompletedWithErrors = 60,
    Failed = 70,
    Cancelled = 80
}
