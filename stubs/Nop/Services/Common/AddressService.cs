// Stand-in for nopCommerce's address service: addresses stored through a repository.
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial interface IAddressService
{
    Task InsertAddressAsync(Address address);
    Task UpdateAddressAsync(Address address);
}

public partial class AddressService : IAddressService
{
    protected readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    /// <summary>
    /// Zero country and state ids stay zero here, where nopCommerce sets them to null.
    /// </summary>
    public virtual Task InsertAddressAsync(Address address)
    {
        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;

        return _addressRepository.InsertAsync(address);
    }

    public virtual Task UpdateAddressAsync(Address address) => _addressRepository.UpdateAsync(address);
}
