// Stand-in for nopCommerce (Nop.Web.Framework.Components): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

/// <summary>
/// Base of the view components (widgets)
/// </summary>
public abstract class NopViewComponent : ViewComponent
{
}
