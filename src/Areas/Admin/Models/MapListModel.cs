using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration map list model
/// </summary>
public partial record MapListModel : BasePagedListModel<MapModel>
{
}
