/*
 * Forwards nopCommerce order and shipment events to the Fortnox integration service, with one
 * handler for each event type. Placed, paid and refunded events pass the order straight through,
 * along with the refunded amount where there is one. Status changes are acted on only when the
 * status really changed into Cancelled or Complete. Shipment events first load the order by the
 * shipment's order id.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration;

public class OrderEventConsumer : IConsumer<OrderPlacedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<OrderRefundedEvent>,
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<ShipmentSentEvent>,
    IConsumer<ShipmentDeliveredEvent>
{
    private readonly IFortnoxIntegrationService _fortnoxIntegrationService;
    private readonly IOrderService _orderService;

    public OrderEventConsumer(
        IFortnoxIntegrationService fortnoxIntegrationService,
        IOrderService orderService)
    {
        _fortnoxIntegrationService = fortnoxIntegrationService;
        _orderService = orderService;
    }

    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        await _fortnoxIntegrationService.HandleOrderPlacedAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await _fortnoxIntegrationService.HandleOrderPaidAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
    {
        await _fortnoxIntegrationService.HandleOrderRefundedAsync(eventMessage.Order, eventMessage.Amount);
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;
        // Status events that repeat the previous status are ignored, e.g. Processing to
        // Processing. Changes to statuses other than Cancelled or Complete also fall through below
        // without any call.
        if (order is null || order.OrderStatus == eventMessage.PreviousOrderStatus)
            return;

        if (order.OrderStatus == OrderStatus.Cancelled)
            await _fortnoxIntegrationService.HandleOrderCancelledAsync(order);
        else if (order.OrderStatus == OrderStatus.Complete)
            await _fortnoxIntegrationService.HandleOrderCompletedAsync(order);
    }

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        if (eventMessage.Shipment is null)
            return;

        // The shipment carries only an order id, so the full order is fetched before handing it
        // on.
        var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
        await _fortnoxIntegrationService.HandleOrderShippedAsync(order);
    }

    public async Task HandleEventAsync(ShipmentDeliveredEvent eventMessage)
    {
        if (eventMessage.Shipment is null)
            return;

        var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
        // Delivery reuses the shipped handler, so a shipment that is sent and later delivered
        // calls HandleOrderShippedAsync twice for the same order.
        await _fortnoxIntegrationService.HandleOrderShippedAsync(order);
    }
}
