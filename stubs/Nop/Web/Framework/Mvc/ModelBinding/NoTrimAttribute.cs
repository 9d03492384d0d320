// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.ModelBinding): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Keeps a bound string as posted (bound strings are trimmed otherwise, see TrimStringModelBinderProvider)
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public class NoTrimAttribute : Attribute
{
}
