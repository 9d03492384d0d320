/*
 * Runs the export queue for each store, one run at a time per store. It queues qualifying orders,
 * then works through due uploads, invoice creation, document status checks, retries of paid
 * marking, payments, documents and refunds, adding every outcome to a shared FortnoxRunResult. A
 * step that reports StopRun ends that store's run after adding an error, and the store lock is
 * always released. Event handlers requeue single orders through QueueOnEventAsync, and
 * ExportOrdersAsync loops over stores after a license check.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Coordinates per-store exports with Fortnox and records every outcome.
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    /// <summary>
    /// Computes the nopCommerce filters used by bulk/queued export candidates.
    /// </summary>
    protected static (List<int> OrderStatusIds, List<int> PaymentStatusIds, List<int> ShippingStatusIds) GetTriggerFilters(FortnoxIntegrationSettings settings)
    {
        // The base filters leave out cancelled orders and refunded or voided payments, the same
        // hard blockers that GetExportBlocker applies.
        var orderStatusIds = Enum.GetValues<OrderStatus>()
            .Where(status => status != OrderStatus.Cancelled)
            .Select(status => (int)status)
            .ToList();
        var paymentStatusIds = Enum.GetValues<PaymentStatus>()
            .Where(status => status != PaymentStatus.Refunded && status != PaymentStatus.Voided)
            .Select(status => (int)status)
            .ToList();
        // A null shipping filter lets nopCommerce's order search ignore shipping status.
        List<int> shippingStatusIds = null;

        // Each trigger narrows one filter. OrderPaid replaces the payment list, OrderShipped adds
        // a shipping list and OrderCompleted replaces the order list. A Manual trigger keeps the
        // base filters.
        switch (settings.ExportTrigger)
        {
            case ExportTrigger.OrderPaid:
                // PartiallyRefunded is included so a paid order stays exportable after a partial
                // refund.
                paymentStatusIds = new List<int> { (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded };
                break;
            case ExportTrigger.OrderShipped:
                shippingStatusIds = new List<int> { (int)ShippingStatus.Shipped, (int)ShippingStatus.Delivered };
                break;
            case ExportTrigger.OrderCompleted:
                orderStatusIds = new List<int> { (int)OrderStatus.Complete };
                break;
        }

        return (orderStatusIds, paymentStatusIds, shippingStatusIds);
    }

    /// <summary>
    /// Queues qualifying orders that had no sync record and requeues skipped ones.
    /// </summary>
    protected virtual async Task<(int Queued, int AlreadyTracked)> QueueQualifyingOrdersAsync(Store store,
        FortnoxIntegrationSettings settings, DateTime createdFromUtc, DateTime? createdToUtc,
        UploadSource source)
    {
        var (orderStatusIds, paymentStatusIds, shippingStatusIds) = GetTriggerFilters(settings);
        var queued = 0;
        var alreadyTracked = 0;
        var pageIndex = 0;

        while (true)
        {
            // Pages of ScanPageSize orders are read until HasNextPage is false. A null
            // createdToUtc leaves the range open at the end.
            var orders = await _orderService.SearchOrdersAsync(
                storeId: store.Id,
                createdFromUtc: createdFromUtc,
                createdToUtc: createdToUtc,
                osIds: orderStatusIds,
                psIds: paymentStatusIds,
                ssIds: shippingStatusIds,
                pageIndex: pageIndex,
                pageSize: FortnoxIntegrationDefaults.ScanPageSize);
            // Loads the sync records for the whole page in one query. ToDictionary throws if two
            // records share an OrderId.
            var syncsByOrder = (await _orderSyncService.GetByOrderIdsAsync(
                    orders.Select(order => order.Id).ToArray()))
                .ToDictionary(record => record.OrderId);

            foreach (var order in orders)
            {
                // An order without a sync record gets a Pending one only if nothing blocks it.
                if (!syncsByOrder.TryGetValue(order.Id, out var sync))
                {
                    // Checked as Scheduled even when the run is manual or bulk, so all rules
                    // apply; the given source is only stored on the record.
                    if (GetExportBlocker(order, settings, UploadSource.Scheduled) == null)
                    {
                        _ = await _orderSyncService.GetOrCreateAsync(
                            order,
                            FortnoxSyncStatus.Pending,
                            source);
                        queued++;
                    }

                    continue;
                }

                // Only Skipped records whose blocker has cleared are requeued. Every other tracked
                // record is counted as already tracked.
                if (sync.Status != FortnoxSyncStatus.Skipped ||
                    GetExportBlocker(order, settings, UploadSource.Scheduled) != null)
                {
                    alreadyTracked++;
                    continue;
                }

                // Requeued at once with Attempts left as they were, which differs from
                // QueueOnEventAsync.
                sync.Status = FortnoxSyncStatus.Pending;
                sync.NextAttemptOnUtc = null;
                sync.LastSource = source;
                await _orderSyncService.UpdateAsync(sync);
                queued++;
            }

            if (!orders.HasNextPage)
                break;

            pageIndex++;
        }

        return (queued, alreadyTracked);
    }

    /// <summary>
    /// Applies one upload outcome to the per-store or aggregate run counters.
    /// </summary>
    protected static void CountUploadResult(FortnoxRunResult runResult, FortnoxUploadResult result)
    {
        // Already uploaded orders count as successes, so rerunning an order does not add a
        // failure.
        switch (result.Outcome)
        {
            case FortnoxUploadResult.UploadOutcome.Uploaded:
            case FortnoxUploadResult.UploadOutcome.UploadedWithWarnings:
            case FortnoxUploadResult.UploadOutcome.AlreadyUploaded:
                runResult.Succeeded++;
                break;
            case FortnoxUploadResult.UploadOutcome.Skipped:
                runResult.Skipped++;
                break;
            default:
                // A failure that stops the run is not counted as Failed; the caller reports it in
                // Errors instead.
                if (!result.StopRun)
                    runResult.Failed++;
                break;
        }
    }

    /// <summary>
    /// Processes due work for one store while holding the store-specific run lock.
    /// </summary>
    protected virtual async Task ExportOrdersPerStoreAsync(Store store, FortnoxRunResult runResult,
        bool waitForRun, ISet<int> checkedCompanies)
    {
        // Stores that are disabled or not configured are skipped without taking the lock.
        var settings = await _stateService.LoadSettingsAsync(store.Id);
        if (!IsEnabledAndConfigured(settings))
            return;

        var storeLock = GetStoreLock(store.Id);
        // A scheduled run does not wait: if another run holds the lock, it returns at once and
        // marks the result as busy. A manual run waits up to ManualRunWait.
        if (!await storeLock.WaitAsync(waitForRun ? FortnoxIntegrationDefaults.ManualRunWait : TimeSpan.Zero))
        {
            runResult.IsBusy = true;
            return;
        }

        try
        {
            // Scans reach back UploadRecoveryDays at most. The later of that start and
            // ExportFromDateUtc is used, so orders older than the export start date are never
            // scanned.
            var historyStart = DateTime.UtcNow.AddDays(-FortnoxIntegrationDefaults.UploadRecoveryDays);
            var createdFromUtc = settings.ExportFromDateUtc > historyStart ? settings.ExportFromDateUtc : historyStart;

            // With the Manual trigger nothing is queued by scanning; only records that already
            // exist are processed.
            if (settings.ExportTrigger != ExportTrigger.Manual)
            {
                _ = await QueueQualifyingOrdersAsync(
                    store,
                    settings,
                    createdFromUtc,
                    null,
                    UploadSource.Scheduled);
            }

            await FindMissedRefundsAsync(store, settings, createdFromUtc);
            await QueuePaymentCandidatesAsync(store.Id, settings);
            var connection = await CreateConnectionAsync(settings, store.Id);

            // At most QueueBatchSize due records are handled per run; the rest wait for a later
            // run.
            var dueSyncs = await _orderSyncService.GetDueAsync(store.Id, DateTime.UtcNow, FortnoxIntegrationDefaults.QueueBatchSize);

            foreach (var record in dueSyncs)
            {
                runResult.Processed++;
                // Records last queued by a manual or bulk action keep that source when retried;
                // all others run as Scheduled.
                var source = record.LastSource is UploadSource.Manual or UploadSource.Bulk
                    ? record.LastSource
                    : UploadSource.Scheduled;

                FortnoxUploadResult result;
                try
                {
                    result = await ExportRecordAsync(record, null, settings, source, store, connection);
                }
                catch (Exception exception)
                {
                    // An unexpected exception is recorded as a retryable upload failure, so one
                    // bad order does not end the loop.
                    result = await FailUploadAsync(
                        record,
                        null,
                        settings,
                        exception.Message,
                        exception.ToString(),
                        FortnoxLogType.OrderUpload,
                        true);
                }

                CountUploadResult(runResult, result);

                // Returning here skips every later step for this store, but the finally block
                // still releases the lock.
                if (result.StopRun)
                {
                    runResult.Errors.Add($"{store.Name}: {result.ErrorMessage}");
                    return;
                }
            }

            // Orders that were already exported are turned into invoices, up to the attempt limit
            // and one batch per run.
            if (settings.CreateInvoiceFromOrder)
            {
                var awaitingRecords = await _orderSyncService.GetOrdersAwaitingInvoiceAsync(
                    store.Id,
                    DateTime.UtcNow,
                    Math.Max(1, settings.MaxUploadAttempts),
                    FortnoxIntegrationDefaults.QueueBatchSize);
                foreach (var record in awaitingRecords)
                {
                    try
                    {
                        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
                        var (_, invoiceStopRun, invoiceError) = await CreateInvoiceFromFortnoxOrderAsync(
                            record,
                            order,
                            settings,
                            connection);
                        if (invoiceStopRun)
                        {
                            runResult.Errors.Add($"{store.Name}: {invoiceError}");
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        // The attempt count and the next retry time are changed in memory, then
                        // persisted on the next line.
                        RegisterFailedAttempt(record, settings, exception.Message, true);
                        await _orderSyncService.UpdateAsync(record);
                    }
                }
            }

            // checkedCompanies is shared across all stores in the run, so stores that use the same
            // Fortnox company trigger only one status check. A DatabaseNumber of zero or less
            // skips the check.
            if (connection.DatabaseNumber > 0 && checkedCompanies.Add(connection.DatabaseNumber))
            {
                var statusMessage = await CheckDocumentStatusAsync(connection, settings, runResult);
                if (!string.IsNullOrEmpty(statusMessage))
                {
                    runResult.Errors.Add($"{store.Name}: {statusMessage}");
                    return;
                }
            }

            // Paid-marking retries run after the status check and before payments are registered.
            runResult.OrdersMarkedPaid += await RetryMarkOrdersPaidAsync(store.Id, settings, connection);

            var paymentRecords = await _orderSyncService.GetDuePaymentsAsync(store.Id,
                DateTime.UtcNow, FortnoxIntegrationDefaults.QueueBatchSize);
            foreach (var record in paymentRecords)
            {
                try
                {
                    var (registered, stopRun, paymentError) = await ProcessPaymentAsync(
                        record,
                        null,
                        settings,
                        connection);
                    // registered is nullable; only true increases the counter.
                    if (registered == true)
                        runResult.PaymentsRegistered++;
                    if (stopRun)
                    {
                        runResult.Errors.Add($"{store.Name}: {paymentError}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    await FailPaymentAsync(record, null, settings, exception.Message, exception.ToString(), true);
                }
            }

            // Documents are sent after payments within the same run, each list limited to
            // QueueBatchSize.
            var documentRecords = await _orderSyncService.GetDueDocumentsAsync(store.Id,
                DateTime.UtcNow, FortnoxIntegrationDefaults.QueueBatchSize);
            foreach (var record in documentRecords)
            {
                try
                {
                    var (sent, stopRun, documentError) = await SendDocumentAsync(
                        record,
                        null,
                        settings,
                        connection,
                        false);
                    if (sent)
                        runResult.DocumentsSent++;
                    if (stopRun)
                    {
                        runResult.Errors.Add($"{store.Name}: {documentError}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    await FailDocumentAsync(record, null, settings, exception.Message,
                        exception.ToString());
                }
            }

            var refunds = await _orderSyncService.GetDueRefundsAsync(store.Id,
                DateTime.UtcNow, FortnoxIntegrationDefaults.QueueBatchSize);
            foreach (var refund in refunds)
            {
                try
                {
                    var (created, stopRun) = await SendRefundAsync(
                        refund,
                        settings,
                        connection,
                        UploadSource.Scheduled);
                    // created == null counts as neither created nor failed.
                    if (created == true)
                        runResult.RefundsCreated++;
                    else if (created == false)
                        runResult.RefundsFailed++;
                    if (stopRun)
                    {
                        // The stop message comes from the refund's LastError, which
                        // SendRefundAsync is expected to have set.
                        runResult.Errors.Add($"{store.Name}: {refund.LastError}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    runResult.RefundsFailed++;
                    await FailRefundAsync(refund, null, settings, exception.Message, exception.ToString());
                }
            }
        }
        finally
        {
            // Releasing in finally frees the store for the next run even after an early return or
            // an exception.
            storeLock.Release();
        }
    }

    /// <summary>
    /// Queues or requeues one order after a configured nopCommerce event.
    /// </summary>
    protected virtual async Task QueueOnEventAsync(Order order, ExportTrigger trigger, string eventName)
    {
        // Called from event handling, so a null order is ignored instead of throwing.
        if (order == null)
            return;

        try
        {
            var settings = await _stateService.LoadSettingsAsync(order.StoreId);
            // Only the event that matches the configured trigger queues orders, and orders created
            // before ExportFromDateUtc are ignored.
            if (settings.ExportTrigger != trigger ||
                !IsEnabledAndConfigured(settings) ||
                order.CreatedOnUtc < settings.ExportFromDateUtc)
            {
                return;
            }

            var sync = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (sync == null)
            {
                // New records are created only when nothing blocks the order. Event source rules
                // apply: payment method exclusions, the zero-total rule and the trigger.
                if (GetExportBlocker(order, settings, UploadSource.Event) == null)
                {
                    _ = await _orderSyncService.GetOrCreateAsync(order, FortnoxSyncStatus.Pending,
                        UploadSource.Event);
                }

                return;
            }

            // Records with any status other than Skipped are left untouched, so an order that is
            // pending, failed or uploaded is not queued twice.
            if (sync.Status == FortnoxSyncStatus.Skipped && GetExportBlocker(order, settings, UploadSource.Event) == null)
            {
                sync.Status = FortnoxSyncStatus.Pending;
                // Resetting Attempts gives the requeued order the full number of retries again.
                sync.Attempts = 0;
                sync.NextAttemptOnUtc = null;
                sync.LastSource = UploadSource.Event;
                await _orderSyncService.UpdateAsync(sync);
            }
        }
        catch (Exception exception)
        {
            // Exceptions are logged and swallowed, so a Fortnox problem never breaks the
            // nopCommerce event that triggered the call.
            await LogMessageAsync($"Failed to queue Fortnox export after {eventName} for order {order.Id}: {exception.Message}");
        }
    }

    /// <summary>
    /// Exports eligible orders for one store or all stores.
    /// </summary>
    public virtual async Task<FortnoxRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false)
    {
        var runResult = new FortnoxRunResult();

        // A license error stops the run before any store is touched and is both logged and
        // returned.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            runResult.Errors.Add(licenseError);
            return runResult;
        }

        // Shared across all stores in the run so each Fortnox company's document status is checked
        // once.
        var checkedCompanies = new HashSet<int>();

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            // A null storeId processes every store; otherwise only the matching store is
            // processed.
            if (storeId.HasValue && store.Id != storeId.Value)
                continue;

            try
            {
                await ExportOrdersPerStoreAsync(store, runResult, waitForRun, checkedCompanies);
            }
            catch (Exception exception)
            {
                // A failing store is recorded and logged to both logs, and the loop continues with
                // the next store.
                runResult.Errors.Add($"{store.Name}: {exception.Message}");
                await _logger.ErrorAsync($"Fortnox export failed for store {store.Id} ({store.Name}).", exception);
                var settings = await _stateService.LoadSettingsAsync(store.Id);
                await _logService.LogAsync(settings, store.Id, FortnoxLogType.Connection, FortnoxLogLevel.Error,
                    $"Export failed for store {store.Name}: {exception.Message}", exception.ToString());
            }
        }

        return runResult;
    }
}
