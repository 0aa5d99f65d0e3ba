/*
 * Describes one map row that links a WooCommerce source item to the nopCommerce entity it
 * corresponds to. The source is identified by key, id, slug, path and admin link, and the target
 * by entity name, id and edit link, along with the store and run.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration map row
/// </summary>
public partial record MapModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// The entity type is held both as a numeric id and as display text.
    /// </summary>
    public int EntityTypeId { get; set; }
    public string EntityType { get; set; }

    public string SourceKey { get; set; }
    /// <summary>
    /// The source id is a long, while NopEntityId is an int.
    /// </summary>
    public long SourceId { get; set; }
    public string WooCommerceAdminUrl { get; set; }
    public string Slug { get; set; }
    public string SourcePath { get; set; }

    public string NopEntityName { get; set; }
    public int NopEntityId { get; set; }
    public string NopEditUrl { get; set; }

    public bool CreatedByPlugin { get; set; }
    public string StoreName { get; set; }
    public int RunId { get; set; }
    public DateTime UpdatedOn { get; set; }

    #endregion
}
