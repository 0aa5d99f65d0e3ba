// Stand-in for nopCommerce's Nop.Core.Domain.Customers.CustomerAddressMapping: the addresses of a customer's address book.
namespace Nop.Core.Domain.Customers;

public partial class CustomerAddressMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int AddressId { get; set; }
}
