// Stand-in for nopCommerce (Nop.Core.Domain.Configuration): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Configuration;

/// <summary>
/// A setting: Name is "typename.propertyname" in lower case; StoreId 0 = all stores
/// </summary>
public class Setting : BaseEntity
{
    public string Name { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}
