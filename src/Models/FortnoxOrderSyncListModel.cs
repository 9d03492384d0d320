using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models;

/// <summary>
/// Represents an Order Sync list model
/// </summary>
public record FortnoxOrderSyncListModel : BasePagedListModel<FortnoxOrderSyncModel>
{
}
