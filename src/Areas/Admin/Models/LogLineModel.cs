using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents a log line of a migration run
/// </summary>
public partial record LogLineModel : BaseNopEntityModel
{
    public string CreatedOn { get; set; }

    public int LevelId { get; set; }
    public string Level { get; set; }

    public string Message { get; set; }
}
