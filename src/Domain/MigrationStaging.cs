using System;
using LinqToDB.Mapping;
using Nop.Core;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Represents a source record read from the shop, waiting to be loaded
/// </summary>
public partial class MigrationStaging : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public string ParentKey { get; set; }

    public int SortOrder { get; set; }

    public string Json { get; set; }

    public int StatusId { get; set; }

    public int NopEntityId { get; set; }

    public string Error { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the mapping status (indexed column of the schema; not set by the import)
    /// </summary>
    public int? MappingStatus { get; set; }

    /// <summary>
    /// Gets or sets the external identifier (indexed column of the schema; not set by the import)
    /// </summary>
    public string ExternalId { get; set; }

    /// <summary>
    /// Gets or sets the step position (indexed column of the schema; not set by the import)
    /// </summary>
    public int? OrderIndex { get; set; }

    /// <summary>
    /// Gets or sets the run start (indexed column of the schema; not set by the import)
    /// </summary>
    public DateTime? StartedUtc { get; set; }

    [NotColumn]
    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    [NotColumn]
    public WooEntityType EntityType
    {
        get => (WooEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }

    [NotColumn]
    public StagingStatus Status
    {
        get => (StagingStatus)StatusId;
        set => StatusId = (int)value;
    }
}
