// Stand-in for nopCommerce (Nop.Core): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core;

/// <summary>
/// MIME type names
/// </summary>
public static class MimeTypes
{
    public const string TextXml = "text/xml";
}
