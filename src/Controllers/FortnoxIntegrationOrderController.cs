/*
 * Handles the buttons of the order widgets and the bulk action on the host's order list. Each
 * action passes an order or refund id to IFortnoxIntegrationService and redirects back with a
 * notification. The service answers with a record and an error string. NotifyAsync turns a null
 * error into a formatted success text and any other value into an error notice, and BackToOrder
 * chooses between the order's edit page and the order list. The two PDF actions return the file
 * directly when content arrives and otherwise fall back to notifying and redirecting. Every action
 * needs the ManageSync permission.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers
{
    /// <summary>
    /// The actions of the order widgets: each one asks the integration service to do its job and returns to the host's
    /// order page with the service's message
    /// </summary>
    public class FortnoxIntegrationOrderController : BaseAdminController
    {
        #region Fields

        protected readonly IFortnoxIntegrationService _fortnoxIntegrationService;
        protected readonly IFortnoxOrderSyncService _orderSyncService;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;

        #endregion

        #region Ctor

        public FortnoxIntegrationOrderController(IFortnoxIntegrationService fortnoxIntegrationService,
            IFortnoxOrderSyncService orderSyncService,
            ILocalizationService localizationService,
            INotificationService notificationService)
        {
            _fortnoxIntegrationService = fortnoxIntegrationService;
            _orderSyncService = orderSyncService;
            _localizationService = localizationService;
            _notificationService = notificationService;
        }

        #endregion

        #region Utilities

        private IActionResult BackToOrder(int orderId)
        {
            // An id of 0 or below, as from a bulk queue run or from a refund with no record, sends
            // the user to the order list instead of an edit page.
            return orderId > 0
                ? RedirectToAction("Edit", "Order", new { area = AreaNames.ADMIN, id = orderId })
                : RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Shows the service's answer: no error is success; a message (text or resource key) is shown as an error
        /// </summary>
        private async Task NotifyAsync(string error, string successResourceKey, params object[] args)
        {
            // A null error means success: the localized success text is filled by string.Format
            // with args, so its placeholders must match the number of args each caller passes. An
            // empty error shows the generic not-done text. Any other error is passed to
            // GetResourceAsync as the resource name.
            if (error is null)
                _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync(successResourceKey), args));
            else
                _notificationService.ErrorNotification(await _localizationService.GetResourceAsync(string.IsNullOrEmpty(error)
                    ? "Plugins.MelveVo.FortnoxIntegration.Order.NotDone"
                    : error));
        }

        #endregion

        #region Methods

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> ExportOrder(int id)
        {
            var (record, result) = await _fortnoxIntegrationService.ExportOrderManuallyAsync(id);

            // Skipped counts as failed here, so an order the service did not upload gets an error
            // notice, not a success notice.
            var failed = result.Outcome == FortnoxUploadResult.UploadOutcome.Failed || result.Outcome == FortnoxUploadResult.UploadOutcome.Skipped;
            // A failed run never passes null, because a missing ErrorMessage becomes the empty
            // string and so shows the not-done text. A successful run passes null, and the
            // document number fills the success text.
            await NotifyAsync(failed ? result.ErrorMessage ?? string.Empty : null,
                "Plugins.MelveVo.FortnoxIntegration.Order.Exported", record?.GetDocumentNumber());
            // Warnings are shown only after a successful upload, as a separate notice next to the
            // success notice.
            if (!failed && !string.IsNullOrEmpty(result.Warnings))
                _notificationService.WarningNotification(result.Warnings);

            return BackToOrder(id);
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> RefreshStatus(int id)
        {
            var (record, error) = await _fortnoxIntegrationService.RefreshStatusManuallyAsync(id);
            // The success text reports the record's invoice status; a null record leaves that
            // argument null.
            await NotifyAsync(error, "Plugins.MelveVo.FortnoxIntegration.Order.StatusRefreshed", record?.InvoiceStatus);

            return BackToOrder(id);
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> RegisterPayment(int id)
        {
            var (record, error) = await _fortnoxIntegrationService.RegisterPaymentManuallyAsync(id);
            await NotifyAsync(error, "Plugins.MelveVo.FortnoxIntegration.Order.PaymentRegistered", record?.PaymentNumber);

            return BackToOrder(id);
        }

        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> SendDocument(int id)
        {
            var (record, error) = await _fortnoxIntegrationService.SendDocumentManuallyAsync(id);
            await NotifyAsync(error, "Plugins.MelveVo.FortnoxIntegration.Order.DocumentSent", record?.GetDocumentNumber());

            return BackToOrder(id);
        }

        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> InvoicePdf(int id)
        {
            var (content, fileName, error) = await _fortnoxIntegrationService.GetInvoicePdfAsync(id);
            // A null or empty byte array counts as no PDF, and in that case no file is returned.
            if (content is { Length: > 0 })
                return File(content, FortnoxIntegrationDefaults.PdfContentType, fileName);

            // error ?? string.Empty makes sure the error is not null, so the success branch with
            // its null resource key is never taken. A missing error shows the not-done text.
            await NotifyAsync(error ?? string.Empty, null);

            return BackToOrder(id);
        }

        /// <param name="id">Refund sync record identifier</param>
        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> SendRefund(int id)
        {
            // Here id names a refund record, so the way back uses the refund's OrderId. When no
            // refund comes back, the order list is shown.
            var (refund, error) = await _fortnoxIntegrationService.SendRefundManuallyAsync(id);
            await NotifyAsync(error, "Plugins.MelveVo.FortnoxIntegration.Order.RefundSent", refund?.CreditInvoiceNumber);

            return BackToOrder(refund?.OrderId ?? 0);
        }

        /// <param name="id">Refund sync record identifier</param>
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> CreditInvoicePdf(int id)
        {
            var (content, fileName, error) = await _fortnoxIntegrationService.GetCreditInvoicePdfAsync(id);
            if (content is { Length: > 0 })
                return File(content, FortnoxIntegrationDefaults.PdfContentType, fileName);

            await NotifyAsync(error ?? string.Empty, null);

            // A failed download has only the refund id, so the refund is loaded again to find its
            // order. An unknown refund leads to the order list.
            return BackToOrder((await _orderSyncService.GetRefundByIdAsync(id))?.OrderId ?? 0);
        }

        /// <summary>
        /// Queues the orders selected on the host's order list
        /// </summary>
        [HttpPost]
        [CheckPermission(FortnoxPermissions.ManageSync)]
        public async Task<IActionResult> QueueOrders(ICollection<int> selectedIds)
        {
            // A null selection becomes an empty list, and the run is tagged as a bulk upload. The
            // service returns how many orders it queued and how many it skipped.
            var (queued, skipped) = await _fortnoxIntegrationService.QueueOrdersAsync(selectedIds?.ToList() ?? new List<int>(), UploadSource.Bulk);
            // This always shows a success notice, with the queued count and then the skipped count
            // filling the text, and then goes to the order list.
            await NotifyAsync(null, "Plugins.MelveVo.FortnoxIntegration.Order.Queued", queued, skipped);

            return BackToOrder(0);
        }

        #endregion
    }
}
