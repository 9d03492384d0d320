// Stand-in for nopCommerce (Nop.Core): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core;

/// <summary>
/// General helpers
/// </summary>
public static class CommonHelper
{
    /// <summary>
    /// Cuts a string to at most maxLength characters; the postfix (if any) counts toward the length
    /// </summary>
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null) =>
        string.IsNullOrEmpty(str) || str.Length <= maxLength ? str : str[..Math.Max(0, maxLength - (postfix?.Length ?? 0))] + postfix;
}
