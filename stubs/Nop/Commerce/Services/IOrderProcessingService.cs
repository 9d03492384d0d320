// Stand-in for nopCommerce (Nop.Services.Orders): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace Nop.Services.Orders;

/// <summary>
/// The order life-cycle: each step saves the order, adds an order note and publishes the event nopCommerce publishes
/// </summary>
public interface IOrderProcessingService
{
    /// <summary>
    /// Places an order of the given products (prices excl. tax) for a customer; billing/shipping address default to the customer's
    /// </summary>
    Task<Order> PlaceOrderAsync(int storeId, int customerId, IList<(int ProductId, int Quantity)> items,
        string paymentMethodSystemName, int? billingAddressId = null, int? shippingAddressId = null);

    bool CanMarkOrderAsPaid(Order order);

    Task MarkOrderAsPaidAsync(Order order);

    /// <summary>
    /// Refunds the amount (all that is left when it equals the rest: Refunded, otherwise PartiallyRefunded)
    /// </summary>
    Task RefundAsync(Order order, decimal amount);

    /// <summary>
    /// Ships the order in one shipment
    /// </summary>
    Task<Shipment> ShipAsync(Order order);

    Task DeliverAsync(Shipment shipment);

    /// <summary>
    /// Changes the order status (e.g. Cancelled, Complete) and publishes OrderStatusChangedEvent
    /// </summary>
    Task SetOrderStatusAsync(Order order, OrderStatus status);
}
