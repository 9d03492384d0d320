// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Models.Orders): written from the plugin's calls, not nopCommerce's code.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Orders;

/// <summary>
/// The order shown on the admin order details page (passed to its widget zones)
/// </summary>
public record OrderModel : BaseNopEntityModel
{
}
