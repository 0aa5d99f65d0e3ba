// Stand-in for nopCommerce's shipping methods and delivery dates (Nop.Core.Domain.Shipping), named by the plug-in only.
namespace Nop.Core.Domain.Shipping;

public partial class ShippingMethod : BaseEntity
{
}

public partial class DeliveryDate : BaseEntity
{
}
