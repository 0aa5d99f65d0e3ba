using System;
using LinqToDB.Mapping;
using Nop.Core;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Represents an entry of the migration log
/// </summary>
public partial class MigrationLog : BaseEntity
{
    public int RunId { get; set; }

    public int? StepTypeId { get; set; }

    public int LogLevelId { get; set; }

    public int? EntityTypeId { get; set; }

    public string SourceKey { get; set; }

    public int NopEntityId { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the last status code (indexed column of the schema; not set by the log)
    /// </summary>
    public int? LastStatusCode { get; set; }

    [NotColumn]
    public MigrationLogLevel LogLevel
    {
        get => (MigrationLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
