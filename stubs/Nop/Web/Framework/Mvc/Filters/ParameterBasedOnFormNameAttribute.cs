// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.Filters): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Mvc.Filters;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Sets a bool action parameter to whether the posted form holds the given key
/// (e.g. "save-continue" → continueEditing)
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
{
    private readonly string _formKeyName;
    private readonly string _actionParameterName;

    public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
    {
        _formKeyName = formKeyName;
        _actionParameterName = actionParameterName;
    }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;
        context.ActionArguments[_actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(_formKeyName);
    }
}
