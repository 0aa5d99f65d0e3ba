// Stand-in for nopCommerce's web store and work contexts: one store scope (all stores, 0), the first store as the
// current one, and the seeded administrator (first active customer in the Administrators role) as the current customer.
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Web.Framework;

public partial class WebStoreContext : IStoreContext
{
    protected readonly IRepository<Store> _storeRepository;
    protected Store _cachedStore;

    public WebStoreContext(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    /// <summary>
    /// Ignores the request host that nopCommerce matches stores by, and takes the first store by
    /// display order, then Id.
    /// </summary>
    public virtual async Task<Store> GetCurrentStoreAsync() =>
        _cachedStore ??= await _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).FirstOrDefaultAsync();

    public virtual Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(0);
}

public partial class WebWorkContext : IWorkContext
{
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerCustomerRoleMappingRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected Customer _cachedCustomer;

    public WebWorkContext(IRepository<Customer> customerRepository,
        IRepository<CustomerCustomerRoleMapping> customerCustomerRoleMappingRepository,
        IRepository<CustomerRole> customerRoleRepository)
    {
        _customerRepository = customerRepository;
        _customerCustomerRoleMappingRepository = customerCustomerRoleMappingRepository;
        _customerRoleRepository = customerRoleRepository;
    }

    /// <summary>
    /// The lowest-Id active administrator, or null, rather than the signed-in or guest customer
    /// nopCommerce resolves from the request.
    /// </summary>
    public virtual async Task<Customer> GetCurrentCustomerAsync() =>
        _cachedCustomer ??= await (from c in _customerRepository.Table
                                   join m in _customerCustomerRoleMappingRepository.Table on c.Id equals m.CustomerId
                                   join r in _customerRoleRepository.Table on m.CustomerRoleId equals r.Id
                                   where r.SystemName == NopCustomerDefaults.AdministratorsRoleName && r.Active && c.Active && !c.Deleted
                                   orderby c.Id
                                   select c).FirstOrDefaultAsync();
}
