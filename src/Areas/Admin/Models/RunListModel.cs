using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration run list model
/// </summary>
public partial record RunListModel : BasePagedListModel<RunModel>
{
}
