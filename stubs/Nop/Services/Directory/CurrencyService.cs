// Stand-in for nopCommerce's currency service: stored currencies and conversion into the primary store currency by their rates.
using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    Task InsertCurrencyAsync(Currency currency);
    Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency);
}

public partial class CurrencyService : ICurrencyService
{
    protected readonly CurrencySettings _currencySettings;
    protected readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(CurrencySettings currencySettings, IRepository<Currency> currencyRepository)
    {
        _currencySettings = currencySettings;
        _currencyRepository = currencyRepository;
    }

    public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

    public virtual Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrEmpty(currencyCode))
            return Task.FromResult<Currency>(null);

        currencyCode = currencyCode.Trim().ToUpperInvariant();
        return _currencyRepository.Table.Where(c => c.CurrencyCode.ToUpper() == currencyCode).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public virtual Task InsertCurrencyAsync(Currency currency) => _currencyRepository.InsertAsync(currency);

    /// <summary>Rates are units per one unit of a common base: amount / source rate * primary rate</summary>
    public virtual async Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency)
    {
        // This stub throws InvalidOperationException here and for a zero rate, where nopCommerce
        // throws NopException.
        var primaryCurrency = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? throw new InvalidOperationException("Primary store currency cannot be loaded");

        if (sourceCurrency.Id == primaryCurrency.Id)
            return amount;

        if (sourceCurrency.Rate == decimal.Zero)
            throw new InvalidOperationException($"Exchange rate not found for currency [{sourceCurrency.Name}]");

        // This stub always applies both stored rates, where nopCommerce skips the rate of the
        // primary exchange rate currency, so results agree only when that currency's rate is 1.
        return amount / sourceCurrency.Rate * primaryCurrency.Rate;
    }
}
