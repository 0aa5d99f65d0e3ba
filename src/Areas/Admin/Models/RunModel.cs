/*
 * Represents one migration run in a list. Mode and status are each held as an id and as text,
 * alongside the store, the site, the run's times, a steps summary, the machine name and the undo
 * and delete flags.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration run row
/// </summary>
public partial record RunModel : BaseNopEntityModel
{
    #region Properties

    public int ModeId { get; set; }
    public string Mode { get; set; }

    public int StatusId { get; set; }
    public string Status { get; set; }

    public string StoreName { get; set; }
    public string SiteUrl { get; set; }

    public DateTime CreatedOn { get; set; }
    /// <summary>
    /// Only CreatedOn is required; the start and finish times stay null until they are set.
    /// </summary>
    public DateTime? StartedOn { get; set; }
    public DateTime? FinishedOn { get; set; }

    public string StepsSummary { get; set; }
    public string MachineName { get; set; }

    public bool CanUndo { get; set; }
    public bool CanDelete { get; set; }

    #endregion
}
