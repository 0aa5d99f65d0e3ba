using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the choices posted to preview or start a migration run
/// </summary>
public partial record StartRunModel : BaseNopModel
{
    public IList<int> Steps { get; set; }

    public bool DryRun { get; set; }

    public DateTime? OrdersFromDate { get; set; }
    public DateTime? OrdersToDate { get; set; }
}
