// Stand-in for nopCommerce's custom number formatter: an order's custom number is its id.
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders;

public partial interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

public partial class CustomNumberFormatter : ICustomNumberFormatter
{
    public virtual string GenerateOrderCustomNumber(Order order) => order.Id.ToString();
}
