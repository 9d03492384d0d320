// Stand-in for nopCommerce (Nop.Core.Domain.Customers): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Customers;

/// <summary>
/// A customer
/// </summary>
public class Customer : BaseEntity
{
    public string Email { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Company { get; set; }

    public string VatNumber { get; set; }

    public int? LanguageId { get; set; }

    public int? BillingAddressId { get; set; }

    public int? ShippingAddressId { get; set; }
}

/// <summary>
/// A change of a customer's reward points
/// </summary>
public class RewardPointsHistory : BaseEntity
{
    public int Points { get; set; }

    public decimal UsedAmount { get; set; }
}

/// <summary>
/// Generic-attribute keys kept on customers
/// </summary>
public static class NopCustomerDefaults
{
    public static string AdminAreaGeneralAttribute => "AdminAreaGeneral";
}
