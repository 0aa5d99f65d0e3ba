/*
 * Holds the filter criteria for the admin log search, with paging inherited from BaseSearchModel.
 * The date range and run id are nullable so they can be left empty, and their UIHint attributes
 * pick the nullable date and integer editor templates. The step type, log level and entity type
 * filters are plain ints, each paired with a list of select options for its dropdown, and
 * SearchText adds a free-text filter.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a log search model
/// </summary>
public partial record LogSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// Starts the three option lists empty rather than null, so views can enumerate them before any
    /// options are added.
    /// </summary>
    public LogSearchModel()
    {
        AvailableStepTypes = new List<SelectListItem>();
        AvailableLogLevels = new List<SelectListItem>();
        AvailableEntityTypes = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Search.RunId")]
    [UIHint("Int32Nullable")]
    public int? RunId { get; set; }

    /// <summary>
    /// Non-nullable, so an unbound value is 0; its choices come from AvailableStepTypes just below,
    /// as the log level and entity type filters take theirs from their own lists.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Search.StepType")]
    public int StepTypeId { get; set; }
    public IList<SelectListItem> AvailableStepTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }
    public IList<SelectListItem> AvailableLogLevels { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Search.EntityType")]
    public int EntityTypeId { get; set; }
    public IList<SelectListItem> AvailableEntityTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}
