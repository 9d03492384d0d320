// Stand-in for nopCommerce (Nop.Web.Framework.Menu): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Menu;

/// <summary>
/// A node of the admin menu
/// </summary>
public class AdminMenuItem
{
    public string SystemName { get; set; }

    public string Title { get; set; }

    public string Url { get; set; }

    public bool Visible { get; set; }

    public string IconClass { get; set; }

    public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
}
