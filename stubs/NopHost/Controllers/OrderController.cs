// Stand-in for nopCommerce's admin orders: the order list and details pages (with the plugin's widget zones) and the order life-cycle.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;

namespace NopHost.Controllers;

public record OrderListModel(IList<Order> Orders, IList<Customer> Customers, IList<Product> Products, IList<Store> Stores,
    IList<Nop.Core.Domain.Directory.Country> Countries, IList<string> PaymentMethods, IList<Type> Widgets);

public record OrderDetailsModel(Order Order, Customer Customer, Address BillingAddress, IList<(OrderItem Item, Product Product)> Items,
    IList<OrderNote> Notes, IList<Type> ButtonWidgets, IList<Type> BlockWidgets);

[Area("Admin")]
public class OrderController : Controller
{
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly INotificationService _notificationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPluginService _pluginService;
    private readonly IShipmentService _shipmentService;
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Store> _storeRepository;

    public OrderController(IAddressService addressService, ICountryService countryService, INotificationService notificationService,
        IOrderProcessingService orderProcessingService, IOrderService orderService, IPaymentPluginManager paymentPluginManager,
        IPluginService pluginService, IShipmentService shipmentService, IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository, IRepository<Order> orderRepository, IRepository<Product> productRepository,
        IRepository<Store> storeRepository)
    {
        _addressService = addressService;
        _countryService = countryService;
        _notificationService = notificationService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _pluginService = pluginService;
        _shipmentService = shipmentService;
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _orderRepository = orderRepository;
        _productRepository = productRepository;
        _storeRepository = storeRepository;
    }

    /// <summary>
    /// The view components the installed widget plugins render in the zone
    /// </summary>
    private async Task<IList<Type>> GetWidgetsAsync(string widgetZone)
    {
        var widgets = new List<Type>();
        foreach (var plugin in await _pluginService.GetPluginsAsync<IWidgetPlugin>())
            if ((await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                widgets.Add(plugin.GetWidgetViewComponent(widgetZone));

        return widgets;
    }

    /// <summary>
    /// nopCommerce's list page loads its rows through a paged, filtered grid, whereas this one
    /// loads every order that is not deleted, newest first, in a single query.
    /// </summary>
    public async Task<IActionResult> List()
    {
        return View(new OrderListModel(
            _orderRepository.Table.Where(order => !order.Deleted).OrderByDescending(order => order.Id).ToList(),
            _customerRepository.Table.Where(customer => customer.BillingAddressId != null).ToList(),
            _productRepository.Table.ToList(),
            _storeRepository.Table.OrderBy(store => store.DisplayOrder).ToList(),
            await _countryService.GetAllCountriesAsync(),
            (await _paymentPluginManager.LoadAllPluginsAsync()).Select(method => method.PluginDescriptor.SystemName).ToList(),
            await GetWidgetsAsync(Nop.Web.Framework.Infrastructure.AdminWidgetZones.OrderListButtons)));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return RedirectToAction(nameof(List));

        var items = new List<(OrderItem, Product)>();
        foreach (var item in await _orderService.GetOrderItemsAsync(id))
            items.Add((item, await _productRepository.GetByIdAsync(item.ProductId)));

        return View(new OrderDetailsModel(order, await _customerRepository.GetByIdAsync(order.CustomerId),
            await _addressService.GetAddressByIdAsync(order.BillingAddressId), items,
            await _orderService.GetOrderNotesByOrderIdAsync(id),
            await GetWidgetsAsync(Nop.Web.Framework.Infrastructure.AdminWidgetZones.OrderDetailsButtons),
            await GetWidgetsAsync(Nop.Web.Framework.Infrastructure.AdminWidgetZones.OrderDetailsBlock)));
    }

    /// <summary>
    /// Places an order for the customer; the billing address is the customer's, in the chosen country
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Place(int storeId, int customerId, int countryId, string paymentMethod, int[] productId, int[] quantity)
    {
        try
        {
            var customer = await _customerRepository.GetByIdAsync(customerId);
            var address = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
            int? billingAddressId = null;
            if (address != null && countryId > 0 && address.CountryId != countryId)
            {
                address.Id = 0;
                address.CountryId = countryId;
                await _addressRepository.InsertAsync(address);
                billingAddressId = address.Id;
            }

            var items = productId.Zip(quantity, (product, count) => (product, count)).Where(item => item.count > 0).ToList();
            // nopCommerce's admin has no action that places an order, and its PlaceOrderAsync
            // takes a payment request built at checkout rather than these arguments.
            var order = await _orderProcessingService.PlaceOrderAsync(storeId, customerId, items, paymentMethod, billingAddressId, billingAddressId);
            _notificationService.SuccessNotification($"Order {order.CustomOrderNumber} has been placed.");
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToAction(nameof(List));
    }

    /// <summary>
    /// One step of the order's life-cycle, through IOrderProcessingService (which raises nopCommerce's event)
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Change(int id, string change, decimal? amount)
    {
        try
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            // nopCommerce's admin OrderController has one action per step (such as MarkOrderAsPaid
            // and CancelOrder, each chosen by its form button), whereas here one action switches
            // on change.
            switch (change)
            {
                case "paid":
                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                    break;
                case "ship":
                    await _orderProcessingService.ShipAsync(order);
                    break;
                case "deliver":
                    foreach (var shipment in await _shipmentService.GetShipmentsByOrderIdAsync(id, true))
                        if (shipment.DeliveryDateUtc == null)
                            await _orderProcessingService.DeliverAsync(shipment);
                    break;
                case "refund":
                    // Without an amount, this refunds what is left of the total, whereas
                    // nopCommerce handles full and partial refunds in separate actions.
                    await _orderProcessingService.RefundAsync(order, amount ?? order.OrderTotal - order.RefundedAmount);
                    break;
                case "cancel":
                    await _orderProcessingService.SetOrderStatusAsync(order, OrderStatus.Cancelled);
                    break;
                case "complete":
                    await _orderProcessingService.SetOrderStatusAsync(order, OrderStatus.Complete);
                    break;
            }
            _notificationService.SuccessNotification($"Order {order.CustomOrderNumber}: {change} done.");
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToAction(nameof(Edit), new { id });
    }
}
