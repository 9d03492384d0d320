// Stand-in for nopCommerce (Nop.Services.Seo): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Services.Seo;

/// <summary>
/// The plugin imports this namespace (FortnoxIntegrationService.CreditInvoice.cs) but calls nothing in it;
/// this internal marker only makes the namespace exist
/// </summary>
internal static class SeoNamespaceMarker
{
}
