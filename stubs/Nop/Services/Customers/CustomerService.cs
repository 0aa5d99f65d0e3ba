// Stand-in for nopCommerce's customer service: customers, roles and their mappings, passwords and address books, stored through repositories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
    Task<Customer> GetCustomerByEmailAsync(string email);
    Task<Customer> GetCustomerByUsernameAsync(string username);
    Task<IPagedList<Customer>> GetAllCustomersAsync(string email = null, int pageSize = int.MaxValue);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    Task<Customer> InsertGuestCustomerAsync();
    Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task InsertCustomerRoleAsync(CustomerRole customerRole);
    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName);
    Task<bool> IsGuestAsync(Customer customer);
    Task<bool> IsRegisteredAsync(Customer customer);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
    Task<CustomerPassword> GetCurrentPasswordAsync(int customerId);
    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
    Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);
    Task InsertCustomerAddressAsync(Customer customer, Address address);
    Task RemoveCustomerAddressAsync(Customer customer, Address address);
}

public static partial class NopCustomerServicesDefaults
{
    /// <summary>Length in bytes of a password salt</summary>
    public const int PasswordSaltKeySize = 5;
}

public partial class CustomerService : ICustomerService
{
    protected readonly IRepository<Address> _addressRepository;
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerCustomerRoleMappingRepository;
    protected readonly IRepository<CustomerPassword> _customerPasswordRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;

    public CustomerService(IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository,
        IRepository<CustomerAddressMapping> customerAddressMappingRepository,
        IRepository<CustomerCustomerRoleMapping> customerCustomerRoleMappingRepository,
        IRepository<CustomerPassword> customerPasswordRepository,
        IRepository<CustomerRole> customerRoleRepository)
    {
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _customerAddressMappingRepository = customerAddressMappingRepository;
        _customerCustomerRoleMappingRepository = customerCustomerRoleMappingRepository;
        _customerPasswordRepository = customerPasswordRepository;
        _customerRoleRepository = customerRoleRepository;
    }

    #region Customers

    public virtual Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

    public virtual Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return Task.FromResult<Customer>(null);

        email = email.Trim();
        return _customerRepository.Table.Where(c => c.Email == email).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public virtual Task<Customer> GetCustomerByUsernameAsync(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
            return Task.FromResult<Customer>(null);

        username = username.Trim();
        return _customerRepository.Table.Where(c => c.Username == username).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public virtual Task<IPagedList<Customer>> GetAllCustomersAsync(string email = null, int pageSize = int.MaxValue)
    {
        var query = _customerRepository.Table.Where(c => !c.Deleted);
        if (!string.IsNullOrWhiteSpace(email))
            query = query.Where(c => c.Email.Contains(email.Trim()));

        return query.OrderByDescending(c => c.CreatedOnUtc).ThenBy(c => c.Id).ToPagedListAsync(0, pageSize);
    }

    public virtual Task InsertCustomerAsync(Customer customer) => _customerRepository.InsertAsync(customer);

    public virtual Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);

    public virtual async Task<Customer> InsertGuestCustomerAsync()
    {
        var customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Active = true,
            CreatedOnUtc = DateTime.UtcNow,
            LastActivityDateUtc = DateTime.UtcNow
        };
        await InsertCustomerAsync(customer);

        // This stub throws InvalidOperationException where nopCommerce throws NopException.
        var guestRole = await GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName)
            ?? throw new InvalidOperationException("'Guests' role could not be loaded");
        await AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = guestRole.Id });

        return customer;
    }

    #endregion

    #region Roles

    public virtual async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) =>
        await _customerRoleRepository.Table.Where(r => showHidden || r.Active).OrderBy(r => r.Name).ThenBy(r => r.Id).ToListAsync();

    public virtual Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
    {
        if (string.IsNullOrWhiteSpace(systemName))
            return Task.FromResult<CustomerRole>(null);

        return _customerRoleRepository.Table.Where(r => r.SystemName == systemName).OrderBy(r => r.Id).FirstOrDefaultAsync();
    }

    public virtual Task InsertCustomerRoleAsync(CustomerRole customerRole) => _customerRoleRepository.InsertAsync(customerRole);

    /// <summary>Whether the customer holds the active role of that system name</summary>
    public virtual Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName)
    {
        return (from m in _customerCustomerRoleMappingRepository.Table
                join r in _customerRoleRepository.Table on m.CustomerRoleId equals r.Id
                where m.CustomerId == customer.Id && r.Active
                select r).AnyAsync(r => r.SystemName == customerRoleSystemName);
    }

    public virtual Task<bool> IsGuestAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName);

    public virtual Task<bool> IsRegisteredAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);

    public virtual Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) =>
        _customerCustomerRoleMappingRepository.InsertAsync(roleMapping);

    public virtual Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role) =>
        _customerCustomerRoleMappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id);

    #endregion

    #region Passwords and addresses

    public virtual Task<CustomerPassword> GetCurrentPasswordAsync(int customerId) =>
        _customerPasswordRepository.Table.Where(p => p.CustomerId == customerId)
            .OrderByDescending(p => p.CreatedOnUtc).ThenByDescending(p => p.Id).FirstOrDefaultAsync();

    public virtual Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => _customerPasswordRepository.InsertAsync(customerPassword);

    public virtual async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId)
    {
        return await (from m in _customerAddressMappingRepository.Table
                      join a in _addressRepository.Table on m.AddressId equals a.Id
                      where m.CustomerId == customerId
                      orderby a.Id
                      select a).ToListAsync();
    }

    public virtual async Task InsertCustomerAddressAsync(Customer customer, Address address)
    {
        if (!await _customerAddressMappingRepository.Table.AnyAsync(m => m.CustomerId == customer.Id && m.AddressId == address.Id))
            await _customerAddressMappingRepository.InsertAsync(new CustomerAddressMapping { CustomerId = customer.Id, AddressId = address.Id });
    }

    /// <summary>Takes the address from the customer, also as billing or shipping address</summary>
    public virtual async Task RemoveCustomerAddressAsync(Customer customer, Address address)
    {
        await _customerAddressMappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.AddressId == address.Id);
        if (customer.BillingAddressId == address.Id || customer.ShippingAddressId == address.Id)
        {
            customer.BillingAddressId = customer.BillingAddressId == address.Id ? null : customer.BillingAddressId;
            customer.ShippingAddressId = customer.ShippingAddressId == address.Id ? null : customer.ShippingAddressId;
            await _customerRepository.UpdateAsync(customer);
        }
    }

    #endregion
}
