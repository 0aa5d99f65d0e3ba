// Stand-in for nopCommerce's country and state services: the stored countries and their states.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public partial interface IStateProvinceService
{
    Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId);
}

public partial class CountryService : ICountryService
{
    protected readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public virtual Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrEmpty(twoLetterIsoCode))
            return Task.FromResult<Country>(null);

        twoLetterIsoCode = twoLetterIsoCode.ToUpperInvariant();
        return _countryRepository.Table.Where(c => c.TwoLetterIsoCode.ToUpper() == twoLetterIsoCode).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }
}

public partial class StateProvinceService : IStateProvinceService
{
    protected readonly IRepository<StateProvince> _stateProvinceRepository;

    public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
    {
        _stateProvinceRepository = stateProvinceRepository;
    }

    /// <summary>
    /// This stub also returns unpublished states and orders them by name, where nopCommerce by
    /// default leaves out unpublished ones and orders by DisplayOrder, then name.
    /// </summary>
    public virtual async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId) =>
        await _stateProvinceRepository.Table.Where(sp => sp.CountryId == countryId).OrderBy(sp => sp.Name).ThenBy(sp => sp.Id).ToListAsync();
}
