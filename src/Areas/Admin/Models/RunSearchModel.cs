using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a migration run search model
/// </summary>
public partial record RunSearchModel : BaseSearchModel
{
    public int StoreId { get; set; }
}
