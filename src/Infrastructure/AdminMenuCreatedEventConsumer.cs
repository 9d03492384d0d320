/*
 * Adds this plugin's entries to the admin menu as the menu is built, but only when the event
 * carries a root menu item and the current user passes the plugin's permission check. It looks for
 * the root child whose system name is "Company" and, if none exists, creates that panel and
 * appends it. It then adds one plugin node beneath the panel and re-sorts the panel's children by
 * title. Four links, for settings, log, tax mapping and state, are attached under the plugin node
 * in that fixed order, each with a localized title and a route from Constants.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure;

/// <summary>
/// Represents the event consumer that handles the AdminMenuCreatedEvent to add custom menu items in the admin menu
/// </summary>
public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    #region Fields

    /// <summary>
    /// Supplies the localized titles for the plugin node and its four links.
    /// </summary>
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Decides, through a single permission check, whether any item is added at all.
    /// </summary>
    private readonly IPermissionService _permissionService;

    #endregion Fields

    #region Ctor

    public AdminMenuCreatedEventConsumer(
        ILocalizationService localizationService,
        IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    #endregion Ctor

    #region Methods

    /// <summary>
    /// Handle the admin menu created event and add custom menu items
    /// </summary>
    /// <param name="eventMessage">Event object</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        // With no root there is nothing to attach to, so the handler exits without touching the
        // menu.
        if (eventMessage.RootMenuItem == null)
            return;

        // A failed check leaves the menu unchanged, so the user sees neither a newly created panel
        // nor the plugin entries.
        if (!await _permissionService.AuthorizeAsync(Constants.Permissions.ManageAccess))
            return;

        var rootNode = eventMessage.RootMenuItem;

        // Look up existing "Company" panel
        var companyNode = rootNode.ChildNodes
            .FirstOrDefault(x => x.SystemName == "Company");

        // Matching on the system name is exact and case-sensitive, so a panel under any other name
        // or casing causes a new "Company" panel to be created here.
        if (companyNode == null)
        {
            // Panel doesn't exist yet → create it ourselves
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Company",
                Title = "Company",
                IconClass = "fa fa-building-o"
            };

            // The new panel is appended at the end of the root's children, and the root list
            // itself is not re-sorted.
            rootNode.ChildNodes.Add(companyNode);
        }

        // Create menu: Company → [this plugin]
        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Admin.Menu.Plugin"),
            Visible = true,
            SystemName = Constants.Routes.MenuSystemName,
            IconClass = "fa fa-circle-o"
        };

        // Add to PANEL
        companyNode.ChildNodes.Add(pluginMenuItem);

        // Sort items inside panel by title
        companyNode.ChildNodes = companyNode.ChildNodes
            .OrderBy(p => p.Title)
            .ToList();

        // These links are added after the sort, so they keep insertion order: settings, log, tax
        // mapping, state. The sort only orders the panel's direct children; for example, a plugin
        // titled "Fortnox" lands before a sibling titled "Reports".
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Admin.Menu.Settings"),
            Url = Constants.Routes.Configure,
            Visible = true,
            SystemName = "MelveVo.FortnoxIntegration.Admin.Menu.Settings",
            IconClass = "fa fa-circle-o"
        });

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Admin.Menu.Log"),
            Url = Constants.Routes.Log,
            Visible = true,
            SystemName = "MelveVo.FortnoxIntegration.Admin.Menu.Log",
            IconClass = "fa fa-circle-o"
        });

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Admin.Menu.TaxMapping"),
            Url = Constants.Routes.TaxMapping,
            Visible = true,
            SystemName = "MelveVo.FortnoxIntegration.Admin.Menu.TaxMapping",
            IconClass = "fa fa-circle-o"
        });

        // This is the last child, so any link added after it appears at the bottom of the plugin's
        // submenu.
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Admin.Menu.State"),
            Url = Constants.Routes.State,
            Visible = true,
            SystemName = "MelveVo.FortnoxIntegration.Admin.Menu.State",
            IconClass = "fa fa-circle-o"
        });
    }

    #endregion Methods
}
