/*
 * Contract for the integration log: writing entries, searching them with filters and paging, and
 * deleting them singly, by id, all at once or by age.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public interface IFortnoxLogService
    {
        /// <summary>
        /// Settings and store id come first, so the settings can decide whether an entry is
        /// written; orderId 0 and a null sku mean the entry is not tied to an order or product.
        /// </summary>
        Task LogAsync(FortnoxIntegrationSettings settings, int storeId, FortnoxLogType logType, FortnoxLogLevel logLevel, string message, string details = null, int orderId = 0, string sku = null);

        /// <summary>
        /// With the default page 0 and int.MaxValue page size, all matching entries come back as
        /// one page.
        /// </summary>
        Task<IPagedList<FortnoxLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);

        Task<int> CountByOrderAsync(int orderId);

        Task<FortnoxLog> GetByIdAsync(int id);

        Task DeleteAsync(FortnoxLog logItem);

        Task DeleteAsync(int[] ids);

        Task ClearAsync();

        Task DeleteOldRecordsAsync();
    }
}
