using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Represents a page of redirects for the admin grid.
    /// </summary>
    public record RedirectListModel : BasePagedListModel<RedirectModel>
    {
    }
}
