/*
 * Paged list container carrying tax mapping rows for the admin data table.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models
{
    public record FortnoxTaxMappingListModel : BasePagedListModel<FortnoxTaxMappingModel>
    {
    }
}
