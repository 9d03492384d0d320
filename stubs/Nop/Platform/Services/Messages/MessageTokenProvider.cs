// Stand-in for nopCommerce (Nop.Services.Messages): written from the plugin's calls, not nopCommerce's code.
using System.Globalization;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Helpers;

namespace Nop.Services.Messages;

/// <summary>
/// Fills message tokens
/// </summary>
public interface IMessageTokenProvider
{
    Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId);

    Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId);

    Task AddCustomerTokensAsync(IList<Token> tokens, int customerId);
}

public class MessageTokenProvider : IMessageTokenProvider
{
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Customer> _customerRepository;

    public MessageTokenProvider(IDateTimeHelper dateTimeHelper,
        IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository)
    {
        _dateTimeHelper = dateTimeHelper;
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
    }

    /// <summary>
    /// nopCommerce adds more store tokens, such as the company name, address and phone. This stub
    /// adds only three and ignores languageId.
    /// </summary>
    public virtual Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId)
    {
        tokens.Add(new Token("Store.Name", store?.Name));
        tokens.Add(new Token("Store.URL", store?.Url));
        tokens.Add(new Token("Store.Email", emailAccount?.Email));

        return Task.CompletedTask;
    }

    public virtual async Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId)
    {
        var billingAddress = await _addressRepository.GetByIdAsync(order.BillingAddressId);
        var createdOn = await _dateTimeHelper.ConvertToUserTimeAsync(order.CreatedOnUtc, DateTimeKind.Utc);

        // nopCommerce adds many more order tokens and formats the total as a price in the order's
        // currency. Here the date and total use fixed invariant formats, and languageId is
        // ignored.
        tokens.Add(new Token("Order.OrderId", order.Id));
        tokens.Add(new Token("Order.OrderNumber", order.CustomOrderNumber));
        tokens.Add(new Token("Order.CreatedOn", createdOn.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.OrderTotal", order.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.BillingFirstName", billingAddress?.FirstName));
        tokens.Add(new Token("Order.BillingLastName", billingAddress?.LastName));
        tokens.Add(new Token("Order.BillingEmail", billingAddress?.Email));
    }

    public virtual async Task AddCustomerTokensAsync(IList<Token> tokens, int customerId)
    {
        var customer = await _customerRepository.GetByIdAsync(customerId);

        tokens.Add(new Token("Customer.Email", customer?.Email));
    }
}
