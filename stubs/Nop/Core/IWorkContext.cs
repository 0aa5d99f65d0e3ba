// Stand-in for nopCommerce's Nop.Core.IWorkContext: who a request works for.
using System.Threading.Tasks;
using Nop.Core.Domain.Customers;

namespace Nop.Core;

public partial interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}
