/*
 * Serves the admin State page for order sync records. The GET List builds the filter lists and the
 * grid page size. The POST List returns one JSON page of rows, each made from a sync record plus
 * its order, store name and refunds, which are loaded per record and formatted by the model
 * factory. QueueMissing turns a date range into UTC bounds and asks the integration service to
 * queue the orders that have no record. Every action needs the ManageSync permission.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Factories;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers
{
    /// <summary>
    /// The State page: the orders' sync records, and queueing the orders missing in a date range
    /// </summary>
    public class FortnoxIntegrationStateController : BaseAdminController
    {
        #region Fields

        protected readonly FortnoxModelFactory _modelFactory;
        protected readonly IFortnoxIntegrationService _fortnoxIntegrationService;
        protected readonly IFortnoxOrderSyncService _orderSyncService;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly IOrderService _orderService;
        protected readonly IStoreService _storeService;

        #endregion

        #region Ctor

        public FortnoxIntegrationStateController(FortnoxModelFactory modelFactory,
            IFortnoxIntegrationService fortnoxIntegrationService,
            IFortnoxOrderSyncService orderSyncService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IOrderService orderService,
            IStoreService storeService)
        {
            _modelFactory = modelFactory;
            _fortnoxIntegrationService = fortnoxIntegrationService;
            _orderSyncService = orderSyncService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _orderService = orderService;
            _storeService = storeService;
        }

        #endregion

        #region Methods

        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> List()
        {
            // The "Any" text comes from an existing core resource key and labels the "0" entry
            // placed first in each filter list.
            var anyText = await _localizationService.GetResourceAsync("Nop.Admin.Catalog.Attributes.SpecificationAttributes.Options.Fields.Name.Any");
            var searchModel = new FortnoxOrderSyncSearchModel();

            searchModel.AvailableStores.Add(new SelectListItem(anyText, "0"));
            foreach (var store in await _storeService.GetAllStoresAsync())
                searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            // Pending only selects the enum type, and false leaves no item preselected. The result
            // is copied into a List so that Any can be inserted at index 0.
            searchModel.AvailableStatuses = (await FortnoxSyncStatus.Pending.ToSelectListAsync(false)).ToList();
            searchModel.AvailableStatuses.Insert(0, new SelectListItem(anyText, "0"));

            // None is passed among the values to skip, so the list shows Any followed by the other
            // payment statuses.
            searchModel.AvailablePaymentStatuses = (await FortnoxPaymentStatus.None.ToSelectListAsync(false, new[] { (int)FortnoxPaymentStatus.None })).ToList();
            searchModel.AvailablePaymentStatuses.Insert(0, new SelectListItem(anyText, "0"));

            searchModel.SetGridPageSize();

            return View(FortnoxIntegrationDefaults.ViewsPath + "State.List" + FortnoxIntegrationDefaults.ViewFileExtension, searchModel);
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> List(FortnoxOrderSyncSearchModel searchModel)
        {
            // The grid's Page counts from 1 and the search's page index counts from 0, so Page 3
            // becomes index 2.
            var records = await _orderSyncService.SearchAsync(searchModel.StoreId, searchModel.StatusId, searchModel.PaymentStatusId,
                searchModel.OrderId, searchModel.InvoiceText, searchModel.Page - 1, searchModel.PageSize);

            // The function given to PrepareToGridAsync builds one row per record, and each row
            // costs an order lookup, a store lookup and a refunds query. A store that is not found
            // leaves the name null through ?. instead of throwing. A null order is handled by the
            // factory, which shows the order id as the number.
            var model = await new FortnoxOrderSyncListModel().PrepareToGridAsync(searchModel, records, () => records.SelectAwait(async record =>
                await _modelFactory.PrepareSyncModelAsync(record,
                    await _orderService.GetOrderByIdAsync(record.OrderId),
                    (await _storeService.GetStoreByIdAsync(record.StoreId))?.Name,
                    await _orderSyncService.GetRefundsByOrderIdAsync(record.OrderId))));

            return Json(model);
        }

        /// <summary>
        /// Queues the orders created in the date range (the user's dates, both days included) that have no sync record
        /// </summary>
        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> QueueMissing(FortnoxOrderSyncSearchModel searchModel)
        {
            // The entered date is cut to its day, read as the local time of the machine running
            // the code, and converted to UTC. An empty From falls back to DateTime.MinValue, so
            // there is no lower bound.
            var fromUtc = DateTime.SpecifyKind(searchModel.MissingFrom?.Date ?? DateTime.MinValue, DateTimeKind.Local).ToUniversalTime();
            // The bound is the start of the day after To, used as an exclusive end so the whole To
            // day is included: To on day D gives D+1 at 00:00 local, in UTC. An empty To falls
            // back to DateTime.MaxValue.
            var toUtc = DateTime.SpecifyKind(searchModel.MissingTo?.Date.AddDays(1) ?? DateTime.MaxValue, DateTimeKind.Local).ToUniversalTime();

            // A store id of 0 (Any) or below is passed as null. The service returns the queued and
            // existing counts.
            var (queued, existing) = await _fortnoxIntegrationService.QueueMissingOrdersAsync(searchModel.StoreId > 0 ? searchModel.StoreId : null, fromUtc, toUtc);

            // The queued and existing counts fill {0} and {1} of the localized message, in that
            // order.
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Sync.Missing.Queued"), queued, existing));

            return RedirectToAction(nameof(List));
        }

        #endregion
    }
}
