using System;
using LinqToDB.Mapping;
using Nop.Core;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Represents a step of a migration run (status, counts, extract cursor)
/// </summary>
public partial class MigrationStep : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    public int StatusId { get; set; }

    public int? Expected { get; set; }

    public int Extracted { get; set; }

    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Updated { get; set; }

    public int Skipped { get; set; }

    public int Failed { get; set; }

    public string ExtractCursor { get; set; }

    public int LastStagingId { get; set; }

    public string Message { get; set; }

    public string LastError { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the position in the run (unique per run in the schema, so left empty when not set)
    /// </summary>
    public int? OrderIndex { get; set; }

    [NotColumn]
    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    [NotColumn]
    public MigrationStepStatus Status
    {
        get => (MigrationStepStatus)StatusId;
        set => StatusId = (int)value;
    }
}
