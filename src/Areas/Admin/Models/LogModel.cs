/*
 * Carries one migration log entry to the admin views as a flat record. Each enumerated value
 * appears twice, as a numeric id and as a text form, alongside the run, source key, target entity
 * id, message, details and creation time. Only the text forms and plain values carry localized
 * display names, so the numeric ids have no labels of their own.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a log model
/// </summary>
public partial record LogModel : BaseNopEntityModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.RunId")]
    public int RunId { get; set; }

    /// <summary>
    /// The numeric form of the step type, kept beside its text form StepType below.
    /// </summary>
    public int StepTypeId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.StepType")]
    public string StepType { get; set; }

    public int LogLevelId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.LogLevel")]
    public string LogLevel { get; set; }

    public int EntityTypeId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.EntityType")]
    public string EntityType { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.SourceKey")]
    public string SourceKey { get; set; }

    /// <summary>
    /// Non-nullable, so an entry for which no value is set holds 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.NopEntityId")]
    public int NopEntityId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.Details")]
    public string Details { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    #endregion
}
