using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// Turns a WooCommerce billing or shipping block into a nopCommerce address.
/// </summary>
public class AddressHelper
{
    #region Fields

    protected readonly ICountryService _countryService;
    protected readonly IStateProvinceService _stateProvinceService;

    #endregion

    #region Ctor

    public AddressHelper(ICountryService countryService, IStateProvinceService stateProvinceService)
    {
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Whether a block is missing or has no filled-in field.
    /// </summary>
    public static bool IsEmpty(JsonElement? block) =>
        block is not { ValueKind: JsonValueKind.Object } ||
        !block.Value.EnumerateObject().Any(field => field.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(field.Value.GetString()));

    /// <summary>
    /// Whether two addresses hold the same values, ignoring case.
    /// </summary>
    public static bool AddressesEqual(Address a, Address b) =>
        a != null && b != null && (a.CountryId ?? 0) == (b.CountryId ?? 0) && (a.StateProvinceId ?? 0) == (b.StateProvinceId ?? 0) &&
        new[]
        {
            (a.FirstName, b.FirstName), (a.LastName, b.LastName), (a.Email, b.Email), (a.Company, b.Company), (a.County, b.County),
            (a.City, b.City), (a.Address1, b.Address1), (a.Address2, b.Address2), (a.ZipPostalCode, b.ZipPostalCode), (a.PhoneNumber, b.PhoneNumber)
        }.All(pair => string.Equals(pair.Item1?.Trim() ?? string.Empty, pair.Item2?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase));

    public virtual async Task<Country> GetCountryAsync(string code) =>
        string.IsNullOrWhiteSpace(code) ? null : await _countryService.GetCountryByTwoLetterIsoCodeAsync(code.Trim());

    /// <summary>
    /// Finds a state of a country by its code, else by its name.
    /// </summary>
    public virtual async Task<StateProvince> GetStateAsync(int countryId, string code, string name)
    {
        if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name))
            return null;

        var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(countryId);

        return states.FirstOrDefault(state => string.Equals(state.Abbreviation, code?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? states.FirstOrDefault(state => string.Equals(state.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds an address (not yet saved) from a WooCommerce billing/shipping block; the names and e-mail given stand in
    /// for those the block leaves empty. A country or state nopCommerce does not know is left out and reported once.
    /// </summary>
    public virtual async Task<Address> BuildAsync(JsonElement block, string email, string personName, Func<string, string, Task> warn)
    {
        string Field(string name) => WooJson.Str(block, name)?.Trim();

        var (firstName, lastName) = NameHelper.Split(personName);
        var countryCode = Field("country");
        var stateCode = Field("state");

        var country = await GetCountryAsync(countryCode);
        if (country == null && countryCode != null)
            await warn($"address-country:{countryCode}", $"Country '{countryCode}' is not set up in nopCommerce; addresses in it are saved without a country.");

        var state = country == null ? null : await GetStateAsync(country.Id, stateCode, stateCode);
        if (country != null && state == null && stateCode != null)
            await warn($"address-state:{countryCode}:{stateCode}", $"State '{stateCode}' of '{countryCode}' is not set up in nopCommerce; addresses in it are saved without a state.");

        return new Address
        {
            FirstName = Field("first_name") ?? firstName,
            LastName = Field("last_name") ?? lastName,
            Email = Field("email") ?? email,
            Company = Field("company"),
            CountryId = country?.Id,
            StateProvinceId = state?.Id,
            City = Field("city"),
            Address1 = Field("address_1"),
            Address2 = Field("address_2"),
            ZipPostalCode = Field("postcode"),
            PhoneNumber = Field("phone"),
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    #endregion
}
