// Stand-in for nopCommerce (Nop.Core): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core;

/// <summary>
/// Web helper
/// </summary>
public interface IWebHelper
{
    /// <summary>
    /// The store's base URL with a trailing slash: from the current request, else the current store's Url
    /// </summary>
    string GetStoreLocation();
}
