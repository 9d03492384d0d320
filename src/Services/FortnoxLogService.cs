/*
 * Writes integration log entries, filtered by the log mode in the settings the caller passes, and
 * lets the admin search, count, read and delete them. LogAsync takes its settings from the caller.
 * DeleteOldRecordsAsync loads the stored settings itself. Inserts and single-entry deletes pass
 * false to the repository, so no entity events are published for them.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// The integration log
/// </summary>
public class FortnoxLogService : IFortnoxLogService
{
    #region Fields

    private readonly IRepository<FortnoxLog> _logRepository;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public FortnoxLogService(IRepository<FortnoxLog> logRepository,
        ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes an entry unless the settings' log mode leaves out its level
    /// </summary>
    public virtual async Task LogAsync(FortnoxIntegrationSettings settings, int storeId, FortnoxLogType logType, FortnoxLogLevel logLevel,
        string message, string details = null, int orderId = 0, string sku = null)
    {
        // Levels compare by their enum order. In WarningsAndErrors mode an entry at Warning or
        // above is written and lower ones are dropped. ErrorsOnly keeps Error and above, and any
        // other mode writes every level.
        var write = settings.LogMode switch
        {
            IntegrationLogMode.WarningsAndErrors => logLevel >= FortnoxLogLevel.Warning,
            IntegrationLogMode.ErrorsOnly => logLevel >= FortnoxLogLevel.Error,
            _ => true
        };

        if (!write)
            return;

        // Details are cut to MaxLoggedDetailsLength before storing, while the message and SKU are
        // stored as given. The creation time is taken here, in UTC.
        await _logRepository.InsertAsync(new FortnoxLog
        {
            StoreId = storeId,
            LogTypeId = (int)logType,
            LogLevelId = (int)logLevel,
            Message = message,
            Details = CommonHelper.EnsureMaximumLength(details, FortnoxIntegrationDefaults.MaxLoggedDetailsLength),
            OrderId = orderId,
            Sku = sku,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    public virtual async Task<IPagedList<FortnoxLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? storeId = null,
        int? logTypeId = null, int? logLevelId = null, int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);

        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);

        // These are lifted comparisons on nullable ints. A null or non-positive value, such as
        // storeId 0, skips that filter, so 0 means all stores, types, levels or orders.
        if (storeId > 0)
            query = query.Where(log => log.StoreId == storeId.Value);

        if (logTypeId > 0)
            query = query.Where(log => log.LogTypeId == logTypeId.Value);

        if (logLevelId > 0)
            query = query.Where(log => log.LogLevelId == logLevelId.Value);

        if (orderId > 0)
            query = query.Where(log => log.OrderId == orderId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            // The trimmed text matches as a substring of the message, the details or the SKU.
            // Blank text adds no filter.
            query = query.Where(log => log.Message.Contains(text) || log.Details.Contains(text) || log.Sku.Contains(text));
        }

        // Newest first, with Id breaking ties between entries written at the same moment so that
        // paging stays stable.
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .ThenByDescending(log => log.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await _logRepository.Table.CountAsync(log => log.OrderId == orderId);
    }

    public virtual async Task<FortnoxLog> GetByIdAsync(int id)
    {
        return await _logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(FortnoxLog logItem)
    {
        await _logRepository.DeleteAsync(logItem, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // Deletes every entry whose Id is in the array in one repository call. An empty array
        // deletes nothing.
        await _logRepository.DeleteAsync(log => ids.Contains(log.Id));
    }

    public virtual async Task ClearAsync()
    {
        // The always-true predicate removes every entry of every store.
        await _logRepository.DeleteAsync(log => true);
    }

    /// <summary>
    /// Deletes entries older than the shared LogRetentionDays; 0 keeps them all
    /// </summary>
    public virtual async Task DeleteOldRecordsAsync()
    {
        var settings = await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>();
        // For example, LogRetentionDays 30 removes entries created more than 30 days before now. A
        // negative value, like zero, deletes nothing.
        if (settings.LogRetentionDays <= 0)
            return;

        var olderThanUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }

    #endregion
}
