using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a log list model
/// </summary>
public partial record LogListModel : BasePagedListModel<LogModel>
{
}
