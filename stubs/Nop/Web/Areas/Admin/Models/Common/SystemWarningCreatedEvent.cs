// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Models.Common): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Areas.Admin.Models.Common;

/// <summary>
/// Published while the system warnings are built, so consumers can add theirs
/// </summary>
public class SystemWarningCreatedEvent
{
    public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
}
