/*
 * Contract for managing tax mappings and choosing the one that applies to a sale.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public interface IFortnoxTaxMappingService
    {
        Task<IPagedList<FortnoxTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);

        Task<FortnoxTaxMapping> GetByIdAsync(int id);

        Task InsertAsync(FortnoxTaxMapping mapping);

        Task UpdateAsync(FortnoxTaxMapping mapping);

        Task DeleteAsync(FortnoxTaxMapping mapping);

        /// <summary>
        /// Picks a mapping from the store, the country id and whether the buyer is a business; the
        /// result may be null when no mapping applies.
        /// </summary>
        Task<FortnoxTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness);
    }
}
