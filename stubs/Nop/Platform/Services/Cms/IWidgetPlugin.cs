// Stand-in for nopCommerce (Nop.Services.Cms): written from the plugin's calls, not nopCommerce's code.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

/// <summary>
/// A plugin that renders view components in widget zones
/// </summary>
public interface IWidgetPlugin : IPlugin
{
    Task<IList<string>> GetWidgetZonesAsync();

    Type GetWidgetViewComponent(string widgetZone);
}
