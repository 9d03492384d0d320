// Stand-in for nopCommerce (Nop.Web.Framework.Infrastructure): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Infrastructure;

/// <summary>
/// Widget zones of the admin pages the plugin plugs into
/// </summary>
public static class AdminWidgetZones
{
    public static string OrderListButtons => "admin_order_list_buttons";

    public static string OrderDetailsButtons => "admin_order_details_buttons";

    public static string OrderDetailsBlock => "admin_order_details_block";
}
