using System;
using LinqToDB.Mapping;
using Nop.Core;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Represents the link of a source record to the entity it became in the store
/// </summary>
public partial class MigrationMap : BaseEntity
{
    public int StoreId { get; set; }

    public int EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public long SourceId { get; set; }

    public string Slug { get; set; }

    public string SourcePath { get; set; }

    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    public int ParentNopEntityId { get; set; }

    public bool CreatedByPlugin { get; set; }

    public int RunId { get; set; }

    public int CreatedByRunId { get; set; }

    public int ModifiedByRunId { get; set; }

    public DateTime? SourceModifiedUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public string ExtraJson { get; set; }

    public string ContentHash { get; set; }

    /// <summary>
    /// Gets or sets the profile (unique with ExternalId in the schema, so left empty when not set)
    /// </summary>
    public int? ProfileId { get; set; }

    /// <summary>
    /// Gets or sets the external identifier (indexed column of the schema; not set by the import)
    /// </summary>
    public string ExternalId { get; set; }

    /// <summary>
    /// Gets or sets the target type (indexed column of the schema; not set by the import)
    /// </summary>
    public int? TargetType { get; set; }

    /// <summary>
    /// Gets or sets the target identifier (indexed column of the schema; not set by the import)
    /// </summary>
    public int? NopId { get; set; }

    /// <summary>
    /// Gets or sets the decision (indexed column of the schema; not set by the import)
    /// </summary>
    public int? Decision { get; set; }

    /// <summary>
    /// Gets or sets the kind (indexed column of the schema; not set by the import)
    /// </summary>
    public int? Kind { get; set; }

    /// <summary>
    /// Gets or sets the source slug (indexed column of the schema; not set by the import)
    /// </summary>
    public string SourceSlug { get; set; }

    [NotColumn]
    public WooEntityType EntityType
    {
        get => (WooEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }
}
