// Stand-in for nopCommerce (Nop.Core.Domain.Orders): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Orders;

/// <summary>
/// A gift card
/// </summary>
public class GiftCard : BaseEntity
{
    public string GiftCardCouponCode { get; set; }
}

/// <summary>
/// An amount of a gift card used with an order
/// </summary>
public class GiftCardUsageHistory : BaseEntity
{
    public int GiftCardId { get; set; }

    public int UsedWithOrderId { get; set; }

    public decimal UsedValue { get; set; }
}
