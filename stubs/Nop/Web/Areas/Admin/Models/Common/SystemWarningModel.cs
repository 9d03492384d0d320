// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Models.Common): written from the plugin's calls, not nopCommerce's code.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

/// <summary>
/// A line of the admin's system warnings page
/// </summary>
public record SystemWarningModel : BaseNopModel
{
    public SystemWarningLevel Level { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// Text is HTML to show as is
    /// </summary>
    public bool DontEncode { get; set; }
}

public enum SystemWarningLevel
{
    Recommendation
}
