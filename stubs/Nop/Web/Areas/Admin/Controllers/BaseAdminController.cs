// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Controllers): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Base of the admin controllers: MVC controllers in area "Admin"
/// </summary>
[Area(AreaNames.ADMIN)]
public abstract class BaseAdminController : Controller
{
}
