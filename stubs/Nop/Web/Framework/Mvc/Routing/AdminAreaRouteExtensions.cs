// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.Routing): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

/// <summary>
/// The admin area's route (the plugin imports this namespace in FortnoxIntegrationService.DeleteConnection.cs; the host maps the route)
/// </summary>
public static class AdminAreaRouteExtensions
{
    /// <summary>
    /// Maps /Admin/{controller}/{action}/{id?} to the controllers of area "Admin"
    /// </summary>
    public static IEndpointRouteBuilder MapNopAdminAreaRoute(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapAreaControllerRoute("areaRoute", AreaNames.ADMIN, AreaNames.ADMIN + "/{controller=Home}/{action=Index}/{id?}");

        return endpoints;
    }
}
