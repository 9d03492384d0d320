// Stand-in for nopCommerce (Nop.Web.Framework.Validators): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Validators;

/// <summary>
/// The plugin imports this namespace (FortnoxIntegrationSettingsController.Utilities.cs) but uses nothing in it;
/// this marker only makes the namespace exist
/// </summary>
internal static class ValidatorsNamespaceMarker
{
}
