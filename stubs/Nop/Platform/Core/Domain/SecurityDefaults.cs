// Stand-in for nopCommerce (Nop.Core.Domain.Security): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Security;

/// <summary>
/// The stand-in's own data-protection passphrase (the host's encryption key), used by EncryptionService
/// </summary>
internal static class SecurityDefaults
{
    internal const string EncryptionPassphrase = "NopStandIn.DataProtection.v1";
}
