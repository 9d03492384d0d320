// Stand-in for nopCommerce (Nop.Commerce): written from the plugin's calls, not nopCommerce's code.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace Nop.Commerce;

public static class CommerceServicesRegistration
{
    /// <summary>
    /// Registers the shop's services (orders, payments, shipping, catalog, customers, directory, tax, addresses)
    /// and the stand-in payment methods
    /// </summary>
    public static IServiceCollection AddNopCommerceServices(this IServiceCollection services)
    {
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        // The two payment methods are registered straight into the container here, whereas
        // nopCommerce finds payment methods as installed plugins through its plugin manager.
        services.AddScoped<IPaymentMethod>(_ => new StandInPaymentMethod("Payments.CheckMoneyOrder", "Check / Money Order"));
        services.AddScoped<IPaymentMethod>(_ => new StandInPaymentMethod("Payments.Manual", "Credit card"));

        return services;
    }
}
