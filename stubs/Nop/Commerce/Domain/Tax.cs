// Stand-in for nopCommerce (Nop.Core.Domain.Tax): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxBasedOn
{
    BillingAddress = 1,
    ShippingAddress = 2,
    DefaultAddress = 3
}

public enum TaxDisplayType
{
    IncludingTax = 0
}

public class TaxSettings : ISettings
{
    public TaxBasedOn TaxBasedOn { get; set; } = TaxBasedOn.BillingAddress;

    public bool TaxBasedOnPickupPointAddress { get; set; }

    public int DefaultTaxAddressId { get; set; }
}

/// <summary>
/// The VAT percentage of a tax category in a country (CountryId 0: any country)
/// </summary>
public class TaxRate : BaseEntity
{
    public int TaxCategoryId { get; set; }

    public int CountryId { get; set; }

    public decimal Percentage { get; set; }
}
