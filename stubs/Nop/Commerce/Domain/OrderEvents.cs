// Stand-in for nopCommerce (Nop.Core.Domain.Orders): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Orders;

public class OrderPlacedEvent
{
    public OrderPlacedEvent(Order order) => Order = order;

    public Order Order { get; }
}

public class OrderPaidEvent
{
    public OrderPaidEvent(Order order) => Order = order;

    public Order Order { get; }
}

public class OrderRefundedEvent
{
    public OrderRefundedEvent(Order order, decimal amount)
    {
        Order = order;
        Amount = amount;
    }

    public Order Order { get; }

    public decimal Amount { get; }
}

public class OrderStatusChangedEvent
{
    public OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
    {
        Order = order;
        PreviousOrderStatus = previousOrderStatus;
    }

    public Order Order { get; }

    public OrderStatus PreviousOrderStatus { get; }
}
