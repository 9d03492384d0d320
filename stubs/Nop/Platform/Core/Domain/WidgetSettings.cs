// Stand-in for nopCommerce (Nop.Core.Domain.Cms): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Cms;

public class WidgetSettings : ISettings
{
    public List<string> ActiveWidgetSystemNames { get; set; } = new();
}
