// Stand-in for nopCommerce (Nop.Core.Domain.Common): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Common;

/// <summary>
/// A postal address
/// </summary>
public class Address : BaseEntity
{
    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string Company { get; set; }

    public int? CountryId { get; set; }

    public string City { get; set; }

    public string Address1 { get; set; }

    public string Address2 { get; set; }

    public string ZipPostalCode { get; set; }

    public string PhoneNumber { get; set; }
}
