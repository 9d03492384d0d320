// Stand-in for nopCommerce (Nop.Web.Framework): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework;

/// <summary>
/// Names of the MVC areas
/// </summary>
public static class AreaNames
{
    public const string ADMIN = "Admin";
}
