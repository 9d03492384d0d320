// Stand-in for nopCommerce (Nop.Core.Domain.Stores): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Stores;

/// <summary>
/// A store
/// </summary>
public class Store : BaseEntity
{
    public string Name { get; set; }

    public string Url { get; set; }

    public int DisplayOrder { get; set; }
}
