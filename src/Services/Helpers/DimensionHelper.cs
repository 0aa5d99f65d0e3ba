using System.Collections.Concurrent;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// Helper that converts source-unit dimension values to the store's base dimension.
/// </summary>
public class DimensionHelper
{
    #region Fields

    protected readonly IMeasureService _measureService;
    protected readonly MeasureSettings _measureSettings;

    // Map of WooCommerce dimension units to their metric equivalent in meters.
    private static readonly Dictionary<string, decimal> _wooUnitToMeters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mm"] = 0.001m,
        ["cm"] = 0.01m,
        ["m"] = 1m,
        ["in"] = 0.0254m,
        ["yd"] = 0.9144m
    };

    // Map of nopCommerce System keywords to their ratio relative to meters (the canonical metric base).
    private static readonly Dictionary<string, decimal> _nopKeywordToRatio = new(StringComparer.OrdinalIgnoreCase)
    {
        ["m"] = 1m,
        ["meter"] = 1m,
        ["cm"] = 0.01m,
        ["centimeter"] = 0.01m,
        ["mm"] = 0.001m,
        ["millimeter"] = 0.001m,
        ["in"] = 0.0254m,
        ["inch"] = 0.0254m,
        ["ft"] = 0.3048m,
        ["yd"] = 0.9144m
    };

    // WooCommerce weight units and nopCommerce weight keywords, in kilograms.
    private static readonly Dictionary<string, decimal> _weightToKilograms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["kg"] = 1m,
        ["g"] = 0.001m,
        ["grams"] = 0.001m,
        ["lbs"] = 0.45359237m,
        ["lb"] = 0.45359237m,
        ["oz"] = 0.028349523125m,
        ["ounce"] = 0.028349523125m
    };

    // Memoized MetersPerBaseUnit for the store's base dimension.
    private decimal? _metersPerBaseUnit;
    private bool _metersPerBaseUnitInitialized;

    #endregion

    #region Ctor

    public DimensionHelper(IMeasureService measureService, MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Resolve how many metres one unit of the store's base dimension represents.
    /// </summary>
    protected async Task<decimal?> GetMetersPerBaseUnitAsync()
    {
        if (_metersPerBaseUnitInitialized)
            return _metersPerBaseUnit;

        _metersPerBaseUnitInitialized = true;

        var baseDimension = await _measureService.GetMeasureDimensionByIdAsync(_measureSettings.BaseDimensionId);
        if (baseDimension != null && !string.IsNullOrEmpty(baseDimension.SystemKeyword)
            && _nopKeywordToRatio.TryGetValue(baseDimension.SystemKeyword, out var ratio))
        {
            _metersPerBaseUnit = ratio;
            return ratio;
        }

        var metre = await _measureService.GetMeasureDimensionBySystemKeywordAsync("meters");
        if (metre != null && metre.Ratio > decimal.Zero)
            _metersPerBaseUnit = metre.Ratio;

        return _metersPerBaseUnit;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Convert a WooCommerce-tagged value to the nopCommerce base unit.
    /// </summary>
    /// <param name="value">The source value.</param>
    /// <param name="unit">The source unit (e.g. mm, cm, m, in, yd).</param>
    /// <returns>
    /// Item1 - the converted value, Item2 - whether the source unit was recognized.
    /// Empty source values are accepted as zero and reported as recognized.
    /// </returns>
    public virtual async Task<(decimal value, bool recognized)> ToBaseDimensionAsync(decimal value, string unit)
    {
        if (value == decimal.Zero)
            return (decimal.Zero, true); // empty source slot - never a stray unit

        if (string.IsNullOrEmpty(unit) || !_wooUnitToMeters.TryGetValue(unit, out var metersPerUnit))
            return (MoneyHelper.Round(value), false);

        var metersPerBase = await GetMetersPerBaseUnitAsync();
        if (!metersPerBase.HasValue || metersPerBase.Value <= decimal.Zero)
            return (MoneyHelper.Round(value), false);

        // Convert through meters: value * metersPerUnit / metersPerBase.
        return (MoneyHelper.Round(value * metersPerUnit / metersPerBase.Value), true);
    }

    /// <summary>
    /// Convert a WooCommerce weight to the nopCommerce base weight; same contract as <see cref="ToBaseDimensionAsync"/>.
    /// </summary>
    public virtual async Task<(decimal value, bool recognized)> ToBaseWeightAsync(decimal value, string unit)
    {
        if (value == decimal.Zero)
            return (decimal.Zero, true);

        var baseWeight = await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId);
        if (string.IsNullOrEmpty(unit) || !_weightToKilograms.TryGetValue(unit, out var kilogramsPerUnit)
            || !_weightToKilograms.TryGetValue(baseWeight?.SystemKeyword ?? string.Empty, out var kilogramsPerBase))
            return (MoneyHelper.Round(value), false);

        return (MoneyHelper.Round(value * kilogramsPerUnit / kilogramsPerBase), true);
    }

    #endregion
}
