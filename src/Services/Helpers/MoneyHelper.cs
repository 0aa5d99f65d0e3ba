using System.Globalization;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// Decimal helpers. WooCommerce REST returns prices, taxes and discounts as
/// decimal strings and currency conversions derive from the exchange rate.
/// </summary>
public static class MoneyHelper
{
    /// <summary>
    /// Rounds half away from zero at four decimal places.
    /// </summary>
    public static decimal Round(decimal amount)
    {
        return Math.Round(amount, 4, MidpointRounding.AwayFromZero);
    }

    public static decimal? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Converts an amount from store currency to the primary currency.
    /// </summary>
    public static decimal ToPrimary(decimal amount, decimal rate)
    {
        return Round(rate == decimal.Zero ? amount : amount * rate);
    }

    public static string Format(decimal amount, string currencyCode)
    {
        return (amount.ToString("0.####", CultureInfo.InvariantCulture) + " " + currencyCode).Trim();
    }
}
