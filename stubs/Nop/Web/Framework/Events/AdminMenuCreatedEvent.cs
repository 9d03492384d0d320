// Stand-in for nopCommerce (Nop.Web.Framework.Events): written from the plugin's calls, not nopCommerce's code.
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Events;

/// <summary>
/// Published after the admin menu is built, so consumers can add their nodes
/// </summary>
public class AdminMenuCreatedEvent
{
    public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
    {
        RootMenuItem = rootMenuItem;
    }

    public AdminMenuItem RootMenuItem { get; }
}
