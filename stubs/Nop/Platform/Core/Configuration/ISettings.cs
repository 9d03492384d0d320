// Stand-in for nopCommerce (Nop.Core.Configuration): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Configuration;

/// <summary>
/// Marks a settings class (loaded and saved by ISettingService, one setting per property)
/// </summary>
public interface ISettings
{
}
