// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.Filters): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Refuses the action (HTTP 403) unless the current customer holds every given permission
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    public CheckPermissionAttribute(params string[] permissions)
    {
        Permissions = permissions ?? [];
    }

    public string[] Permissions { get; }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
        foreach (var permission in Permissions)
        {
            if (await permissionService.AuthorizeAsync(permission))
                continue;

            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            return;
        }
    }
}
