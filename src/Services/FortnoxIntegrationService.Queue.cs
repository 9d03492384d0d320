using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Queue, payment and refund handling for the document (invoice) upload.
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Queue management
    
    /// <summary>
    /// Queues the given orders for export. Voided orders with a document and blocked orders are skipped; uploaded
    /// orders only get their failed follow-up steps queued again.
    /// </summary>
    /// <returns>Number queued and number skipped.</returns>
    public virtual async Task<(int, int)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();
        if (!ids.Any())
            return (0, 0);

        var queued = 0;

        // settings are loaded once per store
        var settingsByStore = new Dictionary<int, FortnoxIntegrationSettings>();

        foreach (var order in await _orderService.GetOrdersByIdsAsync(ids))
        {
            if (!(settingsByStore.TryGetValue(order.StoreId, out var settings)))
                settingsByStore[order.StoreId] = settings = await _stateService.LoadSettingsAsync(order.StoreId);

            if (!IsEnabledAndConfigured(settings))
                continue;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // already uploaded -> only the failed follow-up steps are queued again
            if (record?.Status == FortnoxSyncStatus.Uploaded && record.HasDocument())
            {
                var requeued = false;

                // a failed document upload comes back
                if (record.DocumentStatus == FortnoxDocumentStatus.Failed || record.DocumentStatus == FortnoxDocumentStatus.Abandoned)
                {
                    record.DocumentStatus = FortnoxDocumentStatus.Pending;
                    record.Attempts = 0;
                    record.NextAttemptOnUtc = null;
                    requeued = true;
                }

                // a dead payment registration comes back too
                if (record.PaymentSyncStatus == FortnoxPaymentSyncStatus.Failed || record.PaymentSyncStatus == FortnoxPaymentSyncStatus.Abandoned)
                {
                    record.PaymentSyncStatus = FortnoxPaymentSyncStatus.Pending;
                    record.PaymentAttempts = 0;
                    record.PaymentNextAttemptOnUtc = null;
                    requeued = true;
                }

                // no invoice yet -> clear the retry back-off
                if (!record.HasInvoice() && record.Attempts > 0)
                {
                    record.Attempts = 0;
                    record.NextAttemptOnUtc = null;
                    requeued = true;
                }

                if (requeued)
                {
                    record.LastSource = source;
                    await _orderSyncService.UpdateAsync(record);
                }

                // refunds too — a dead credit is brought back in with it
                foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(order.Id))
                {
                    if (refund.Status != FortnoxRefundStatus.Failed
                        && refund.Status != FortnoxRefundStatus.Abandoned
                        && refund.Status != FortnoxRefundStatus.Skipped)
                        continue;

                    refund.Status = FortnoxRefundStatus.Pending;
                    refund.Attempts = 0;
                    refund.NextAttemptOnUtc = null;
                    await _orderSyncService.UpdateRefundAsync(refund);
                    requeued = true;
                }

                if (requeued)
                    queued++;

                continue;
            }

            if (record?.Status == FortnoxSyncStatus.Voided && record.HasDocument())
                continue;

            if (GetExportBlocker(order, settings, source) is not null)
                continue;

            record ??= await _orderSyncService.GetOrCreateAsync(order, FortnoxSyncStatus.Pending, source);

            // tried again on purpose -> the attempt counter starts over
            if (record.Status is FortnoxSyncStatus.Abandoned or FortnoxSyncStatus.Skipped)
                record.Attempts = 0;

            record.Status = FortnoxSyncStatus.Pending;
            record.NextAttemptOnUtc = null;
            record.LastSource = source;
            await _orderSyncService.UpdateAsync(record);

            queued++;
        }

        return (queued, ids.Length - queued);
    }

    /// <summary>
    /// Detects and queues missing orders in a date range.
    /// </summary>
    /// <returns>Number of queued and already-existing orders.</returns>
    public virtual async Task<(int, int)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc)
    {
        var queued = 0;
        var alreadyTracked = 0;

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            if (storeId is > 0 && store.Id != storeId.Value)
                continue;

            var settings = await _stateService.LoadSettingsAsync(store.Id);
            if (!IsEnabledAndConfigured(settings))
                continue;

            var result = await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, createdToUtc, UploadSource.Bulk);
            queued += result.Queued;
            alreadyTracked += result.AlreadyTracked;
        }

        return (queued, alreadyTracked);
    }

    /// <summary>
    /// Called when an order is placed — export/queue the order if the trigger is set to Order placed.
    /// </summary>
    public virtual Task HandleOrderPlacedAsync(Order order)
        => QueueOnEventAsync(order, ExportTrigger.OrderPlaced, nameof(HandleOrderPlacedAsync));

    /// <summary>
    /// Called when an order status is set to Paid — export/queue if the trigger is Order paid, and register
    /// the payment when payment registration is enabled.
    /// </summary>
    public virtual async Task HandleOrderPaidAsync(Order order)
    {
        await QueueOnEventAsync(order, ExportTrigger.OrderPaid, nameof(HandleOrderPaidAsync));

        // the payment isn't registered here; the record is only marked pending for a later run
        await QueuePaymentOnEventAsync(order);
    }

    /// <summary>
    /// Called when an order status is set to Shipped — export/queue if the trigger is set to Order shipped.
    /// </summary>
    public virtual Task HandleOrderShippedAsync(Order order)
        => QueueOnEventAsync(order, ExportTrigger.OrderShipped, nameof(HandleOrderShippedAsync));

    /// <summary>
    /// Called when an order status is set to Completed — export/queue if the trigger is set to Order completed.
    /// </summary>
    public virtual Task HandleOrderCompletedAsync(Order order)
        => QueueOnEventAsync(order, ExportTrigger.OrderCompleted, nameof(HandleOrderCompletedAsync));

    #endregion

    #region Order payment

    /// <summary>
    /// Resolve a Fortnox payment mode from settings mappings and payment method.
    /// </summary>
    public static string GetModeOfPayment(FortnoxIntegrationSettings settings, string paymentMethodSystemName)
    {
        foreach (var line in (settings.PaymentModeMappings ?? string.Empty)
                     .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = line.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length == 2
                && !string.IsNullOrWhiteSpace(pair[1])
                && string.Equals(pair[0], paymentMethodSystemName?.Trim(), StringComparison.InvariantCultureIgnoreCase))
            {
                return pair[1].Trim();
            }
        }

        return settings.DefaultModeOfPayment?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Registers one failed payment attempt and schedules the retry, or reports that the payment is to be abandoned.
    /// </summary>
    /// <returns>True if not retryable or attempts exhausted.</returns>
    protected static bool RegisterFailedPaymentAttempt(FortnoxOrderSync record, FortnoxIntegrationSettings settings, string error, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        record.PaymentAttempts++;
        record.PaymentLastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (!retryable || record.PaymentAttempts >= maxAttempts)
        {
            record.PaymentNextAttemptOnUtc = null;
            return true;
        }

        var delays = FortnoxIntegrationDefaults.RetryDelays;
        record.PaymentNextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.PaymentAttempts, delays.Length) - 1]);
        return false;
    }

    /// <summary>
    /// Fails payment work, makes final abandonment terminal, and keeps the invoice document untouched.
    /// </summary>
    protected virtual async Task FailPaymentAsync(
        FortnoxOrderSync record,
        Order order,
        FortnoxIntegrationSettings settings,
        string error,
        string details,
        bool retryable)
    {
        error = string.IsNullOrWhiteSpace(error) ? "Unknown error." : error;

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedPaymentAttempt(record, settings, error, retryable);

        record.PaymentSyncStatus = abandoned ? FortnoxPaymentSyncStatus.Abandoned : FortnoxPaymentSyncStatus.Failed;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Payment, FortnoxLogLevel.Error,
            $"Payment on order #{GetOrderNumber(order, record)} failed · invoice {record.InvoiceNumber} · attempt {record.PaymentAttempts}/{maxAttempts}: {error}",
            details, record.OrderId);

        var retrySuffix = abandoned
            ? ". Retry limit reached - the automatic sync stops; registration is attempted again in Orders."
            : $". Retry at {record.PaymentNextAttemptOnUtc:yyyy-MM-dd HH:mm} UTC.";

        await AddOrderNoteAsync(record.OrderId, $"[Fortnox] Payment with Fortnox failed (attempt {record.PaymentAttempts}/{maxAttempts}): {error}{retrySuffix}");
    }
            
    /// <summary>
    /// Settles an order whose invoice already is registered, with no payment in Fortnox. The state is remembered
    /// as skipped so a later run doesn't retry it over and over.
    /// </summary>
    protected virtual async Task SkipPaymentAsync(FortnoxOrderSync record, Order order, FortnoxIntegrationSettings settings, string reason)
    {
        record.PaymentSyncStatus = FortnoxPaymentSyncStatus.Skipped;
        record.PaymentLastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.PaymentNextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Payment, FortnoxLogLevel.Warning,
            $"[Fortnox] Payment for order #{GetOrderNumber(order, record)} left unregistered – {reason}",
            null, record.OrderId);
    }

    /// <summary>
    /// Marks the record as payment-registered; an existing paid date is kept, otherwise the given date (or now) is used.
    /// </summary>
    protected virtual async Task CompletePaymentAsync(FortnoxOrderSync record, string paymentNumber, DateTime? paidOnUtc)
    {
        // an empty payment number keeps the one already recorded
        record.PaymentNumber = string.IsNullOrWhiteSpace(paymentNumber) ? record.PaymentNumber : CommonHelper.EnsureMaximumLength(paymentNumber.Trim(), FortnoxIntegrationDefaults.MaxNumberLength);
        record.PaymentSyncStatus = FortnoxPaymentSyncStatus.Registered;
        record.PaymentAttempts = 0;
        record.PaymentLastError = null;
        record.PaymentNextAttemptOnUtc = null;
        record.PaymentRegisteredOnUtc = DateTime.UtcNow;
        record.PaymentStatus = FortnoxPaymentStatus.Paid;
        // keep any existing value, don't wipe it out
        record.PaidOnUtc ??= paidOnUtc ?? DateTime.UtcNow;

        // marked paid by the plugin
        record.MarkedPaidOnUtc ??= DateTime.UtcNow;

        await _orderSyncService.UpdateAsync(record);
    }

    /// <summary>
    /// Queues the store's payment candidates for registration when payment registration is enabled.
    /// </summary>
    protected virtual async Task QueuePaymentCandidatesAsync(int storeId, FortnoxIntegrationSettings settings)
    {
        if (!settings.RegisterPayments)
            return;

        foreach (var record in await _orderSyncService.GetPaymentCandidatesAsync(storeId, 200))
        {
            record.PaymentSyncStatus = FortnoxPaymentSyncStatus.Pending;
            record.PaymentAttempts = 0;
            record.PaymentNextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);
        }
    }

    /// <summary>
    /// Marks the payment of a paid, already invoiced order as pending so it gets registered later.
    /// </summary>
    protected virtual async Task QueuePaymentOnEventAsync(Order order)
    {
        if (order is null)
            return;

        try
        {
            var settings = await _stateService.LoadSettingsAsync(order.StoreId);
            if (!settings.Enabled || !settings.RegisterPayments || !FortnoxInvoiceBuilder.IsPaid(order))
                return;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (record?.Status != FortnoxSyncStatus.Uploaded || !record.HasInvoice() || record.PaymentSyncStatus != FortnoxPaymentSyncStatus.None)
                return;

            record.PaymentSyncStatus = FortnoxPaymentSyncStatus.Pending;
            record.PaymentAttempts = 0;
            record.PaymentNextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);
        }
        catch (Exception ex)
        {
            await LogMessageAsync($"[Fortnox] Could not queue the payment for order #{order.Id}: {ex.Message}");
        }
    }

    #endregion

    #region Refund synchronization

    /// <summary>
    /// Registers one failed refund attempt and schedules the retry, or reports that the refund is to be abandoned.
    /// </summary>
    /// <returns>True when the refund should be abandoned.</returns>
    protected static bool RegisterFailedAttempt(FortnoxRefundSync refund, FortnoxIntegrationSettings settings, string error, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        refund.Attempts++;
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (!retryable || refund.Attempts >= maxAttempts)
        {
            refund.NextAttemptOnUtc = null;
            return true;
        }

        var delays = FortnoxIntegrationDefaults.RetryDelays;
        refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(refund.Attempts, delays.Length) - 1]);
        return false;
    }
    
    /// <summary>
    /// Builds a short human-readable description of a refund (for notifications, log messages and payloads).
    /// </summary>
    protected static string DescribeRefund(FortnoxRefundSync refund, Order order)
    {
        var orderIdentifier = order?.CustomOrderNumber ?? $"#{refund.OrderId}";

        return refund.RefundType == FortnoxRefundType.Void
            ? $"void (cancellation) of order {orderIdentifier}"
            : $"credit invoice AMOUNT {refund.Amount:0.00} for order {orderIdentifier}";
    }

    /// <summary>
    /// Leaves a refund unsent for good and logs why
    /// </summary>
    protected virtual async Task SkipRefundAsync(FortnoxRefundSync refund, Order order, FortnoxIntegrationSettings settings, string reason)
    {
        refund.Status = FortnoxRefundStatus.Skipped;
        refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        refund.NextAttemptOnUtc = null;
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.CreditInvoice, FortnoxLogLevel.Warning,
            $"The {DescribeRefund(refund, order)} was skipped: {reason}", null, refund.OrderId);
    }

    /// <summary>
    /// Schedules a refund for a later run after a connection problem; no attempt is counted
    /// </summary>
    protected virtual async Task PostponeRefundAsync(FortnoxRefundSync refund, FortnoxIntegrationSettings settings, string error, DateTime? retryAtUtc)
    {
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.CreditInvoice, FortnoxLogLevel.Error,
            $"The {DescribeRefund(refund, null)} was postponed to {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm}: {error}", null, refund.OrderId);
    }

    /// <summary>
    /// Records a failed refund attempt: retried on the back-off schedule, abandoned after the last attempt
    /// </summary>
    protected virtual async Task FailRefundAsync(FortnoxRefundSync refund, Order order, FortnoxIntegrationSettings settings,
        string error, string details, bool retryable = true)
    {
        error = string.IsNullOrWhiteSpace(error) ? "Unknown error." : error;

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);
        refund.Status = abandoned ? FortnoxRefundStatus.Abandoned : FortnoxRefundStatus.Failed;
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.CreditInvoice, FortnoxLogLevel.Error,
            $"The {DescribeRefund(refund, order)} failed, attempt {refund.Attempts}/{maxAttempts}: {error}", details, refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId, $"[Fortnox] The {DescribeRefund(refund, order)} failed (attempt {refund.Attempts}/{maxAttempts}): {error}" +
            (abandoned ? "" : $" Retry at {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm} UTC."));
    }

    /// <summary>
    /// Marks a refund as done in Fortnox, logs it and notes it on the order
    /// </summary>
    protected virtual async Task CompleteRefundAsync(FortnoxRefundSync refund, Order order, FortnoxIntegrationSettings settings,
        string message, string details, IList<string> warnings)
    {
        refund.Status = FortnoxRefundStatus.Created;
        refund.LastError = null;
        refund.NextAttemptOnUtc = null;
        refund.UncertainSinceUtc = null;
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateRefundAsync(refund);

        var hasWarnings = warnings?.Any() == true;
        await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.CreditInvoice,
            hasWarnings ? FortnoxLogLevel.Warning : FortnoxLogLevel.Success,
            message + (hasWarnings ? " " + string.Join(" ", warnings) : string.Empty), details, refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId, "[Fortnox] " + message);
    }

    /// <summary>
    /// Queues again the refunds of an order that were skipped while it had no Fortnox invoice
    /// </summary>
    protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
    {
        foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(orderId))
        {
            if (refund.Status != FortnoxRefundStatus.Skipped)
                continue;

            refund.Status = FortnoxRefundStatus.Pending;
            refund.Attempts = 0;
            refund.NextAttemptOnUtc = null;
            refund.UpdatedOnUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateRefundAsync(refund);
        }
    }

    #endregion
}
