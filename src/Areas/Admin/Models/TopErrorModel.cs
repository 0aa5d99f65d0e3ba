using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents an error message of a migration run and how often it occurred
/// </summary>
public partial record TopErrorModel : BaseNopModel
{
    public string Message { get; set; }

    public int Count { get; set; }
}
