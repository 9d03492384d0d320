// Stand-in for nopCommerce (Nop.Services.Common): written from the plugin's calls, not nopCommerce's code.
using Nop.Services.Plugins;

namespace Nop.Services.Common;

/// <summary>
/// A plugin of the Misc group
/// </summary>
public interface IMiscPlugin : IPlugin
{
}
