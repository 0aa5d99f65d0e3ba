// Stand-in for nopCommerce's Nop.Core.Domain.Payments.PaymentStatus: the payment state of an order.
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending = 1,
    Paid = 2,
    PartiallyRefunded = 3,
    Refunded = 4
}
