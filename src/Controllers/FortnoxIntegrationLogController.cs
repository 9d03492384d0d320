/*
 * Backs the admin log page. A GET renders the search form with store, type and level filters, and
 * each filter list starts with an Any option whose value is 0. The grid then posts the filters
 * back to List, which gets a page of matches from IFortnoxLogService and maps each entry through
 * PrepareLogModelAsync. Details shows one entry with its full details text, and Delete,
 * DeleteSelected and ClearAll remove one, several or all entries. Every action, deletions
 * included, needs only the ViewLog permission. The two search dates are turned into UTC bounds by
 * ToUtc before the search.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers
{
    /// <summary>
    /// The Log page: the integration's log entries searched, shown and deleted
    /// </summary>
    public class FortnoxIntegrationLogController : BaseAdminController
    {
        #region Fields

        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly IFortnoxLogService _logService;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly IStoreService _storeService;

        #endregion

        #region Ctor

        public FortnoxIntegrationLogController(IDateTimeHelper dateTimeHelper,
            IFortnoxLogService logService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreService storeService)
        {
            _dateTimeHelper = dateTimeHelper;
            _logService = logService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeService = storeService;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Maps a stored entry to its display model. A store id of 0 gives an empty store name, and
        /// an id with no matching store gives a null name. The type and level ids are cast to their
        /// enums to get localized labels, and CreatedOnUtc is converted to the current user's time.
        /// Details is copied here; the grid path clears it afterwards.
        /// </summary>
        private async Task<FortnoxLogModel> PrepareLogModelAsync(FortnoxLog log)
        {
            return new FortnoxLogModel
            {
                Id = log.Id,
                StoreName = log.StoreId == 0 ? string.Empty : (await _storeService.GetStoreByIdAsync(log.StoreId))?.Name,
                LogTypeId = log.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync((FortnoxLogType)log.LogTypeId),
                LogLevelId = log.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync((FortnoxLogLevel)log.LogLevelId),
                OrderId = log.OrderId,
                Sku = log.Sku,
                Message = log.Message,
                Details = log.Details,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// The search dates are the user's dates; the "to" date takes in its whole day
        /// </summary>
        private static DateTime? ToUtc(DateTime? date, int addDays = 0)
        {
            // Keeps only the date part, adds addDays, marks the result as the server's local time
            // and converts it to UTC. A null date stays null, so that side of the search has no
            // bound. With addDays 1, a To date of the 5th becomes midnight at the start of the
            // 6th, which lies after every moment of the 5th.
            return date.HasValue ? DateTime.SpecifyKind(date.Value.Date.AddDays(addDays), DateTimeKind.Local).ToUniversalTime() : null;
        }

        #endregion

        #region Methods

        [CheckPermission(FortnoxPermissions.ViewLog)]
        public async Task<IActionResult> List(int? orderId = null)
        {
            // This Any label is taken from an existing host admin resource and heads all three
            // filter lists.
            var anyText = await _localizationService.GetResourceAsync("Nop.Admin.Catalog.Attributes.SpecificationAttributes.Options.Fields.Name.Any");
            var searchModel = new FortnoxLogSearchModel { OrderId = orderId };

            // Value 0 is the Any choice; each store follows with its id as the value.
            searchModel.AvailableStores.Add(new SelectListItem(anyText, "0"));
            foreach (var store in await _storeService.GetAllStoresAsync())
                searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            // The enum value the call starts from only fixes the enum type. Passing false leaves
            // that value unselected, and the Any item inserted at index 0 takes value 0.
            searchModel.AvailableLogTypes = (await FortnoxLogType.Connection.ToSelectListAsync(false)).ToList();
            searchModel.AvailableLogTypes.Insert(0, new SelectListItem(anyText, "0"));

            searchModel.AvailableLogLevels = (await FortnoxLogLevel.Success.ToSelectListAsync(false)).ToList();
            searchModel.AvailableLogLevels.Insert(0, new SelectListItem(anyText, "0"));

            searchModel.SetGridPageSize();

            return View(FortnoxIntegrationDefaults.ViewsPath + "Log.List" + FortnoxIntegrationDefaults.ViewFileExtension, searchModel);
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ViewLog)]
        public async Task<IActionResult> List(FortnoxLogSearchModel searchModel)
        {
            // Both dates go through ToUtc, with the To date moved forward one day. Page - 1 is
            // passed, so grid page 1 is requested as page index 0.
            var logs = await _logService.SearchAsync(ToUtc(searchModel.CreatedFrom), ToUtc(searchModel.CreatedTo, 1),
                searchModel.StoreId, searchModel.LogTypeId, searchModel.LogLevelId, searchModel.OrderId, searchModel.SearchText,
                searchModel.Page - 1, searchModel.PageSize);

            var model = await new FortnoxLogListModel().PrepareToGridAsync(searchModel, logs, () => logs.SelectAwait(async log =>
            {
                var logModel = await PrepareLogModelAsync(log);
                // Grid rows carry no details text; only the Details page shows it.
                logModel.Details = null;
                return logModel;
            }));

            return Json(model);
        }

        [CheckPermission(FortnoxPermissions.ViewLog)]
        public async Task<IActionResult> Details(int id)
        {
            var log = await _logService.GetByIdAsync(id);
            // An unknown id returns to the list instead of showing an empty page.
            if (log is null)
                return RedirectToAction(nameof(List));

            return View(FortnoxIntegrationDefaults.ViewsPath + "Log.Details" + FortnoxIntegrationDefaults.ViewFileExtension, await PrepareLogModelAsync(log));
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ViewLog)]
        public async Task<IActionResult> Delete(int id)
        {
            var log = await _logService.GetByIdAsync(id);
            // A missing entry is not treated as an error: the success notice is shown and the user
            // returns to the list either way.
            if (log is not null)
                await _logService.DeleteAsync(log);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Log.Deleted"));

            return RedirectToAction(nameof(List));
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ViewLog)]
        public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
        {
            // A null or empty selection skips the service call, and the grid gets Result true back
            // in every case.
            if (selectedIds?.Any() == true)
                await _logService.DeleteAsync(selectedIds.ToArray());

            return Json(new { Result = true });
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ViewLog)]
        public async Task<IActionResult> ClearAll()
        {
            await _logService.ClearAsync();

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Log.Cleared"));

            return RedirectToAction(nameof(List));
        }

        #endregion
    }
}
