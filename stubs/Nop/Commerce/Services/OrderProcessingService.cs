// Stand-in for nopCommerce (Nop.Services.Orders): written from the plugin's calls, not nopCommerce's code.
using System.Globalization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Tax;

namespace Nop.Services.Orders;

public class OrderProcessingService : IOrderProcessingService
{
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly IEventPublisher _eventPublisher;
    private readonly IOrderService _orderService;
    private readonly IProductService _productService;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly ISettingService _settingService;
    private readonly ITaxService _taxService;

    public OrderProcessingService(IAddressService addressService,
        ICustomerService customerService,
        IEventPublisher eventPublisher,
        IOrderService orderService,
        IProductService productService,
        IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<Shipment> shipmentRepository,
        ISettingService settingService,
        ITaxService taxService)
    {
        _addressService = addressService;
        _customerService = customerService;
        _eventPublisher = eventPublisher;
        _orderService = orderService;
        _productService = productService;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _shipmentRepository = shipmentRepository;
        _settingService = settingService;
        _taxService = taxService;
    }

    /// <summary>
    /// Rounds to two places away from zero, while nopCommerce rounds by the currency's rounding
    /// settings.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private async Task AddNoteAsync(Order order, string note) =>
        await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

    /// <summary>
    /// Pending becomes Processing once paid or shipped; Complete once paid and delivered (or nothing to ship)
    /// </summary>
    private async Task CheckOrderStatusAsync(Order order)
    {
        if (order.OrderStatus == OrderStatus.Cancelled)
            return;

        var status = order.OrderStatus;
        if (status == OrderStatus.Pending && (order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.Authorized
            || order.ShippingStatus is ShippingStatus.Shipped or ShippingStatus.Delivered))
            status = OrderStatus.Processing;
        if (order.PaymentStatus == PaymentStatus.Paid && order.ShippingStatus is ShippingStatus.Delivered or ShippingStatus.ShippingNotRequired)
            status = OrderStatus.Complete;

        await SetOrderStatusAsync(order, status);
    }

    /// <summary>
    /// Unlike nopCommerce, which places the order from a payment request and the customer's cart,
    /// this stub takes the items directly, and the order total is the subtotal including tax with
    /// no shipping, fees or discounts.
    /// </summary>
    public virtual async Task<Order> PlaceOrderAsync(int storeId, int customerId, IList<(int ProductId, int Quantity)> items,
        string paymentMethodSystemName, int? billingAddressId = null, int? shippingAddressId = null)
    {
        var customer = await _customerService.GetCustomerByIdAsync(customerId)
            ?? throw new ArgumentException($"No customer {customerId}", nameof(customerId));
        billingAddressId ??= customer.BillingAddressId
            ?? throw new ArgumentException($"Customer {customerId} has no billing address", nameof(billingAddressId));
        shippingAddressId ??= customer.ShippingAddressId ?? billingAddressId;
        if (items == null || !items.Any(item => item.Quantity > 0))
            throw new ArgumentException("No items", nameof(items));

        var taxSettings = await _settingService.LoadSettingAsync<TaxSettings>(storeId);
        var taxAddressId = taxSettings.TaxBasedOn switch
        {
            TaxBasedOn.ShippingAddress => shippingAddressId.Value,
            TaxBasedOn.DefaultAddress => taxSettings.DefaultTaxAddressId,
            _ => billingAddressId.Value
        };
        var countryId = (await _addressService.GetAddressByIdAsync(taxAddressId))?.CountryId ?? 0;

        var taxRates = new SortedDictionary<decimal, decimal>();
        var orderItems = new List<OrderItem>();
        var shippable = false;
        foreach (var (productId, quantity) in items.Where(item => item.Quantity > 0))
        {
            var product = await _productService.GetProductByIdAsync(productId)
                ?? throw new ArgumentException($"No product {productId}", nameof(items));
            var rate = await _taxService.GetTaxRateAsync(product.TaxCategoryId, countryId);
            var unitInclTax = Round(product.Price * (100m + rate) / 100m);
            var item = new OrderItem
            {
                ProductId = product.Id,
                Quantity = quantity,
                UnitPriceExclTax = product.Price,
                UnitPriceInclTax = unitInclTax,
                PriceExclTax = Round(product.Price * quantity),
                PriceInclTax = unitInclTax * quantity
            };
            taxRates[rate] = taxRates.GetValueOrDefault(rate) + item.PriceInclTax - item.PriceExclTax;
            orderItems.Add(item);
            shippable |= product.IsShipEnabled;
        }

        var order = new Order
        {
            StoreId = storeId,
            CustomerId = customer.Id,
            CustomerLanguageId = customer.LanguageId ?? 0,
            BillingAddressId = billingAddressId.Value,
            ShippingAddressId = shippable ? shippingAddressId : null,
            OrderStatus = OrderStatus.Pending,
            PaymentStatus = PaymentStatus.Pending,
            ShippingStatus = shippable ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
            PaymentMethodSystemName = paymentMethodSystemName,
            VatNumber = customer.VatNumber,
            OrderSubtotalExclTax = orderItems.Sum(item => item.PriceExclTax),
            OrderSubtotalInclTax = orderItems.Sum(item => item.PriceInclTax),
            OrderTax = taxRates.Values.Sum(),
            TaxRates = string.Concat(taxRates.Select(pair => string.Format(CultureInfo.InvariantCulture, "{0}:{1};", pair.Key, pair.Value))),
            CreatedOnUtc = DateTime.UtcNow
        };
        order.OrderTotal = order.OrderSubtotalInclTax;

        await _orderRepository.InsertAsync(order);
        // The order number is the id alone, while nopCommerce builds it from the custom order
        // number mask in the order settings.
        order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);
        await _orderRepository.UpdateAsync(order);
        foreach (var item in orderItems)
        {
            item.OrderId = order.Id;
            await _orderItemRepository.InsertAsync(item);
        }

        await AddNoteAsync(order, "Order placed");
        await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

        return order;
    }

    public virtual bool CanMarkOrderAsPaid(Order order) =>
        order != null && order.OrderStatus != OrderStatus.Cancelled
        && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded or PaymentStatus.Voided);

    public virtual async Task MarkOrderAsPaidAsync(Order order)
    {
        if (!CanMarkOrderAsPaid(order))
            throw new InvalidOperationException("You can't mark this order as paid");

        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await _orderRepository.UpdateAsync(order);
        await AddNoteAsync(order, "Order has been marked as paid");
        await CheckOrderStatusAsync(order);
        await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
    }

    /// <summary>
    /// In this stub no payment method is asked to refund anything; only the amounts and status
    /// change, while nopCommerce passes the refund to the order's payment plugin.
    /// </summary>
    public virtual async Task RefundAsync(Order order, decimal amount)
    {
        ArgumentNullException.ThrowIfNull(order);
        var left = order.OrderTotal - order.RefundedAmount;
        if (order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded) || amount <= 0 || amount > left)
            throw new InvalidOperationException($"Order {order.Id} can't be refunded {amount.ToString(CultureInfo.InvariantCulture)}");

        order.RefundedAmount += amount;
        order.PaymentStatus = amount == left ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await _orderRepository.UpdateAsync(order);
        await AddNoteAsync(order, string.Format(CultureInfo.InvariantCulture, "Order has been refunded. Amount = {0:0.00}", amount));
        await _eventPublisher.PublishAsync(new OrderRefundedEvent(order, amount));
    }

    /// <summary>
    /// Unlike nopCommerce, where ShipAsync takes an existing shipment with its items, this stub
    /// creates a new shipment without items for the whole order.
    /// </summary>
    public virtual async Task<Shipment> ShipAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.ShippingStatus != ShippingStatus.NotYetShipped || order.OrderStatus == OrderStatus.Cancelled)
            throw new InvalidOperationException($"Order {order.Id} can't be shipped ({order.ShippingStatus})");

        var shipment = new Shipment { OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow, ShippedDateUtc = DateTime.UtcNow };
        await _shipmentRepository.InsertAsync(shipment);
        order.ShippingStatus = ShippingStatus.Shipped;
        await _orderRepository.UpdateAsync(order);
        await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
        await CheckOrderStatusAsync(order);
        await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));

        return shipment;
    }

    public virtual async Task DeliverAsync(Shipment shipment)
    {
        ArgumentNullException.ThrowIfNull(shipment);
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (shipment.ShippedDateUtc == null || shipment.DeliveryDateUtc != null || order == null)
            throw new InvalidOperationException($"Shipment {shipment.Id} can't be delivered");

        shipment.DeliveryDateUtc = DateTime.UtcNow;
        await _shipmentRepository.UpdateAsync(shipment);
        order.ShippingStatus = ShippingStatus.Delivered;
        await _orderRepository.UpdateAsync(order);
        await AddNoteAsync(order, $"Shipment #{shipment.Id} has been delivered");
        await CheckOrderStatusAsync(order);
        await _eventPublisher.PublishAsync(new ShipmentDeliveredEvent(shipment));
    }

    public virtual async Task SetOrderStatusAsync(Order order, OrderStatus status)
    {
        ArgumentNullException.ThrowIfNull(order);
        var previous = order.OrderStatus;
        if (previous == status)
            return;

        order.OrderStatus = status;
        await _orderRepository.UpdateAsync(order);
        await AddNoteAsync(order, $"Order status has been changed to {status}");
        await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
    }
}
