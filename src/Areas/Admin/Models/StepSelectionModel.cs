/*
 * Describes one step offered when a run is started: its type id and texts, whether it is ticked,
 * its expected count, and whether it can be chosen, with the reason if it cannot.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a step to choose for a migration run
/// </summary>
public partial record StepSelectionModel : BaseNopModel
{
    #region Properties

    public int StepTypeId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }

    public bool Selected { get; set; }
    public int? Expected { get; set; }
    public bool AtLeast { get; set; }

    public bool Disabled { get; set; }
    public string DisabledReason { get; set; }

    #endregion
}
