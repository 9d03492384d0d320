// Stand-in for nopCommerce (Nop.Core.Domain.Payments): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending = 10,
    Authorized = 20,
    Paid = 30,
    PartiallyRefunded = 35,
    Refunded = 40,
    Voided = 50
}
