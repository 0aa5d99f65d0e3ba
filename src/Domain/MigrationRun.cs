using System;
using LinqToDB.Mapping;
using Nop.Core;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Represents a migration run (header of one import, dry run, undo or clear)
/// </summary>
public partial class MigrationRun : BaseEntity
{
    public int StoreId { get; set; }

    public string SiteUrl { get; set; }

    public int StatusId { get; set; }

    public int ModeId { get; set; }

    /// <summary>
    /// Gets or sets the selected steps, one bit per step type
    /// </summary>
    public long StepsMask { get; set; }

    public string OptionsJson { get; set; }

    public int StartedByCustomerId { get; set; }

    public int CurrentStepTypeId { get; set; }

    public bool CancelRequested { get; set; }

    public bool PauseRequested { get; set; }

    public string LastError { get; set; }

    public string MachineName { get; set; }

    public string SummaryJson { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    public DateTime? HeartbeatUtc { get; set; }

    /// <summary>
    /// Gets or sets the profile (indexed column of the schema; not set by the import)
    /// </summary>
    public int? ProfileId { get; set; }

    /// <summary>
    /// Gets or sets the start time indexed by the schema (the import sets StartedOnUtc)
    /// </summary>
    public DateTime? StartedUtc { get; set; }

    /// <summary>
    /// Gets or sets the last status code (indexed column of the schema; not set by the import)
    /// </summary>
    public int? LastStatusCode { get; set; }

    [NotColumn]
    public MigrationRunStatus Status
    {
        get => (MigrationRunStatus)StatusId;
        set => StatusId = (int)value;
    }

    [NotColumn]
    public MigrationRunMode Mode
    {
        get => (MigrationRunMode)ModeId;
        set => ModeId = (int)value;
    }
}
