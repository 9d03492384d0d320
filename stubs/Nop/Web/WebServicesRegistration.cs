// Stand-in for nopCommerce (Nop.Web): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Web;

/// <summary>
/// Registers the web framework part of the stand-in (H4)
/// </summary>
public static class WebServicesRegistration
{
    /// <summary>
    /// Trims bound strings (except [NoTrim] ones), as the admin's model binding does.
    /// The filters and selectors are attributes and need no registration.
    /// </summary>
    public static IServiceCollection AddNopWeb(this IServiceCollection services)
    {
        services.PostConfigure<MvcOptions>(options =>
        {
            var simpleTypeIndex = options.ModelBinderProviders.ToList().FindIndex(provider => provider is SimpleTypeModelBinderProvider);
            if (simpleTypeIndex >= 0)
                options.ModelBinderProviders.Insert(simpleTypeIndex, new TrimStringModelBinderProvider());
        });

        return services;
    }
}
