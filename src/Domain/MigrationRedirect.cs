using System;
using LinqToDB.Mapping;
using Nop.Core;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Represents a redirect of an old shop path to a store URL
/// </summary>
public partial class MigrationRedirect : BaseEntity
{
    public int StoreId { get; set; }

    public string SourcePath { get; set; }

    public string SourcePathHash { get; set; }

    public string TargetUrl { get; set; }

    public int KindId { get; set; }

    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    /// <summary>
    /// Gets or sets the status code (301, 302; 0 = the setting's code)
    /// </summary>
    public int StatusCode { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets the run that created the row (0 = added by hand)
    /// </summary>
    public int RunId { get; set; }

    public int HitCount { get; set; }

    public DateTime? LastHitUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets the profile (unique with SourceSlug in the schema, so left empty when not set)
    /// </summary>
    public int? ProfileId { get; set; }

    /// <summary>
    /// Gets or sets the source slug (indexed column of the schema; not set by the import)
    /// </summary>
    public string SourceSlug { get; set; }

    [NotColumn]
    public RedirectKind Kind
    {
        get => (RedirectKind)KindId;
        set => KindId = (int)value;
    }
}
