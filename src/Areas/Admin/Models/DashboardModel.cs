/*
 * Carries the data for the migration dashboard: the store scope and target store, whether the
 * plugin is enabled and configured, the source site, an order date window, the connection result
 * or error, the selectable steps with an estimate, and the run search along with the latest run.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Represents the migration dashboard
/// </summary>
public partial record DashboardModel : BaseNopModel
{
    #region Ctor

    public DashboardModel()
    {
        // Only RunSearch and Steps are created here, so they start empty rather than null;
        // Connection is not set and stays null until assigned.
        RunSearch = new RunSearchModel();
        Steps = new List<StepSelectionModel>();
    }

    #endregion

    #region Properties

    public int ActiveStoreScopeConfiguration { get; set; }
    public int TargetStoreId { get; set; }
    public string TargetStoreName { get; set; }
    public bool ChooseStoreWarning { get; set; }

    public bool Enabled { get; set; }
    public bool IsConfigured { get; set; }
    public string SiteUrl { get; set; }

    /// <summary>
    /// Both dates are nullable, so either end of the order window can be left unset.
    /// </summary>
    public DateTime? OrdersFromDate { get; set; }
    public DateTime? OrdersToDate { get; set; }

    public ConnectionInfoModel Connection { get; set; }
    public string ConnectionError { get; set; }

    public IList<StepSelectionModel> Steps { get; set; }
    public string Estimate { get; set; }

    public RunSearchModel RunSearch { get; set; }
    public int LatestRunId { get; set; }
    public bool OtherRunExecuting { get; set; }

    #endregion
}
