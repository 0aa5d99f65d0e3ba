// Stand-in for nopCommerce's Nop.Core.IStoreContext: the store a request works in.
using System.Threading.Tasks;
using Nop.Core.Domain.Stores;

namespace Nop.Core;

public partial interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    Task<int> GetActiveStoreScopeConfigurationAsync();
}
