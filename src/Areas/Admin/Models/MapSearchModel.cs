/*
 * Holds the filters for searching map rows: an optional run, a store, an entity type with its own
 * choice list, and free text. Paging comes from BaseSearchModel.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration map search model
/// </summary>
public partial record MapSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// Both choice lists start empty.
    /// </summary>
    public MapSearchModel()
    {
        AvailableEntityTypes = new List<SelectListItem>();
        AvailableStores = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// The run filter is nullable, so a search can leave it unset.
    /// </summary>
    public int? RunId { get; set; }

    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }

    public int EntityTypeId { get; set; }
    public IList<SelectListItem> AvailableEntityTypes { get; set; }

    public string SearchText { get; set; }

    #endregion
}
