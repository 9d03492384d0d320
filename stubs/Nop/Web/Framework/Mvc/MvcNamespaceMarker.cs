// Stand-in for nopCommerce (Nop.Web.Framework.Mvc): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Mvc;

/// <summary>
/// The plugin imports this namespace (ConfigurationModel.cs, FortnoxIntegrationTaxMappingController.cs)
/// but uses nothing in it; this marker only makes the namespace exist
/// </summary>
internal static class MvcNamespaceMarker
{
}
