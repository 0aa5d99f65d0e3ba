/*
 * Carries one connection check's result to the admin views. It has flat site, version, currency
 * and unit fields, plus lists of detected extensions, per-step counts, step availability and
 * warnings. Count and step entries are separate records, each keyed by an integer step type id
 * that a computed property casts back to the enum.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

public record ConnectionInfoModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Starts every list empty so a result with nothing detected renders without null checks; the
    /// public setters can still assign null.
    /// </summary>
    public ConnectionInfoModel()
    {
        DetectedPlugins = new List<string>();
        Counts = new List<ConnectionCountModel>();
        AvailableSteps = new List<ConnectionStepModel>();
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    public bool Success { get; set; }
    public string Error { get; set; }
    public string SiteName { get; set; }
    public string SiteUrl { get; set; }
    public string WpVersion { get; set; }
    public string WcVersion { get; set; }
    public string PhpVersion { get; set; }
    public string Language { get; set; }
    public string CurrencyCode { get; set; }
    public string NopPrimaryCurrencyCode { get; set; }
    public bool CurrencyExistsInNop { get; set; }
    public bool PricesIncludeTax { get; set; }
    public string WeightUnit { get; set; }
    public string DimensionUnit { get; set; }
    public string AuthMode { get; set; }
    public string WordPressAccess { get; set; }
    public string PermalinkStructure { get; set; }
    public IList<string> DetectedPlugins { get; set; }
    public IList<ConnectionCountModel> Counts { get; set; }
    public IList<ConnectionStepModel> AvailableSteps { get; set; }
    public IList<string> Warnings { get; set; }
    public int ResponseMs { get; set; }
    public DateTime CheckedOnUtc { get; set; }

    #endregion
}

public record ConnectionCountModel : BaseNopModel
{
    public int StepTypeId { get; set; }
    public string Name { get; set; }
    public int? Count { get; set; }
    public bool AtLeast { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// A plain enum cast never throws: an id outside MigrationStepType yields an unnamed enum
    /// value.
    /// </summary>
    public MigrationStepType StepType => (MigrationStepType)StepTypeId;
}

public record ConnectionStepModel : BaseNopModel
{
    public int StepTypeId { get; set; }
    public string Name { get; set; }
    public bool Available { get; set; }
    public string Reason { get; set; }

    /// <summary>
    /// Same cast as the count record, so both lists can be matched by step type.
    /// </summary>
    public MigrationStepType StepType => (MigrationStepType)StepTypeId;
}
