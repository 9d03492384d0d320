// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.ModelBinding): written from the plugin's calls, not nopCommerce's code.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Display name read from the locale resources (current language); the key itself when no
/// localization service can be resolved
/// </summary>
public class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
    {
    }

    public override string DisplayName
    {
        get
        {
            try
            {
                return EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).GetAwaiter().GetResult();
            }
            catch (InvalidOperationException)
            {
                return DisplayNameValue;
            }
        }
    }
}
