using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Uploads nopCommerce orders to Fortnox.
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    /// <summary>
    /// Appended to the message of an order whose Fortnox document has been credited
    /// </summary>
    private const string BlockedFootnote = " The order is not exported again.";

    public async Task<(FortnoxOrderSync?, FortnoxUploadResult)> ExportOrderManuallyAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted)
            return (null, ErrorResult($"Order {orderId} was not found."));

        var settings = await _stateService.LoadSettingsAsync(order.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (null, ErrorResult("The Fortnox integration is disabled or missing connection details."));

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (null, ErrorResult(licenseError));

        var storeLock = GetStoreLock(order.StoreId);
        if (!await storeLock.WaitAsync(FortnoxIntegrationDefaults.ManualRunWait))
            return (null, ErrorResult("Another Fortnox upload is running right now, try again in a moment."));

        try
        {
            // Reload under the lock so a scheduled run or another click can not start the same order twice.
            order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted)
                return (null, ErrorResult($"Order {orderId} was not found."));

            var record = await _orderSyncService.GetOrCreateAsync(order, FortnoxSyncStatus.Pending, UploadSource.Manual);

            if (record.Status == FortnoxSyncStatus.Uploaded && record.HasDocument())
            {
                // An uploaded order is not sent again; once it is paid, only its invoice is created
                // from the existing Fortnox order.
                if (!record.HasInvoice() && !string.IsNullOrWhiteSpace(record.FortnoxOrderNumber) && FortnoxInvoiceBuilder.IsPaid(order))
                {
                    record.Attempts = 0;
                    var connection = await CreateConnectionAsync(settings, order.StoreId);
                    var (success, _, invoiceError) = await CreateInvoiceFromFortnoxOrderAsync(record, order, settings, connection);
                    if (!success)
                        return (record, ErrorResult(invoiceError));
                }

                return (record, GetExistingResult(record));
            }

            if (record.Status == FortnoxSyncStatus.Voided && record.HasDocument())
                return (record, ErrorResult($"A Fortnox credit invoice {record.GetDocumentNumber()} already exists for this order ({order.CustomOrderNumber}).{BlockedFootnote}"));

            // Abandoned or skipped records get a fresh set of attempts.
            if (record.Status == FortnoxSyncStatus.Abandoned || record.Status == FortnoxSyncStatus.Skipped)
                record.Attempts = 0;

            record.Status = FortnoxSyncStatus.Pending;

            var result = await ExportRecordAsync(record, order, settings, UploadSource.Manual);
            return (record, result);
        }
        finally
        {
            storeLock.Release();
        }
    }
}
