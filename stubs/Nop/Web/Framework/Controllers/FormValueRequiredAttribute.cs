// Stand-in for nopCommerce (Nop.Web.Framework.Controllers): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Selects the action only for a form post that holds one of the given names (the submit button pressed).
/// An action with this selector wins over an action of the same name without one.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    private readonly string[] _submitButtonNames;

    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        _submitButtonNames = submitButtonNames ?? [];
    }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
            return false;

        var form = request.Form;

        return _submitButtonNames.Any(form.ContainsKey);
    }
}
