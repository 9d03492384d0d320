/*
 * Marks nopCommerce orders paid once their Fortnox invoice shows a payment, and refreshes stored
 * invoice state from a fetched Fortnox invoice. ApplyInvoiceStatusAsync copies the invoice fields
 * onto the sync record and saves it only when status, payment status, balance or booked flag
 * changed. Either way it calls TryMarkOrderPaidAsync when the payment status is Paid.
 * RetryMarkOrdersPaidAsync reruns TryMarkOrderPaidAsync over a bounded batch of recent records.
 * MarkedPaidOnUtc on the sync record is the shared flag: once it is set, TryMarkOrderPaidAsync
 * returns false for that record, including when it was set only to skip an order with an
 * unfinished refund.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Order payment

    /// <summary>
    /// Returns true only when the order was actually marked paid in nopCommerce; each skip or
    /// failure returns false.
    /// </summary>
    protected virtual async Task<bool> TryMarkOrderPaidAsync(FortnoxOrderSync record, FortnoxIntegrationSettings settings, FortnoxConnection connection)
    {
        // Cheap guards run before any database or Fortnox call: the feature is off, the record was
        // already handled, or there is no invoice to read payments from.
        if (!settings.MarkOrdersPaid || record.MarkedPaidOnUtc != null || !record.HasInvoice())
            return false;

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // Only Pending or Authorized orders qualify, and CanMarkOrderAsPaid must also agree; a
        // missing or deleted order is skipped without a log entry.
        if (order == null || order.Deleted || (order.PaymentStatus != Nop.Core.Domain.Payments.PaymentStatus.Pending &&
                                               order.PaymentStatus != Nop.Core.Domain.Payments.PaymentStatus.Authorized) ||
            !_orderProcessingService.CanMarkOrderAsPaid(order))
            return false;

        // Any refund that is not Partial and is still in Created status blocks the automatic mark
        // paid; partial refunds do not.
        var hasOpenRefund = (await _orderSyncService.GetRefundsByOrderIdAsync(record.OrderId))
            .Any(refund => refund.Status == FortnoxRefundStatus.Created &&
                refund.RefundType != FortnoxRefundType.Partial);
        if (hasOpenRefund)
        {
            // Stamping MarkedPaidOnUtc without marking the order paid makes the first guard return
            // false on every later call, so this order is not reconsidered automatically.
            record.MarkedPaidOnUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);
            await _logService.LogAsync(
                settings,
                record.StoreId,
                FortnoxLogType.PaymentStatus,
                FortnoxLogLevel.Warning,
                $"Refund flow for invoice {record.InvoiceNumber} (order {order.CustomOrderNumber}) is not finished; " +
                    "automatic mark paid skipped",
                orderId: order.Id);
            return false;
        }

        // On a failed read the record is left untouched, so a later call can try again.
        var paymentResponse = await _fortnoxHttpClient.ListInvoicePaymentsAsync(connection, record.InvoiceNumber);
        if (!paymentResponse.IsSuccess)
        {
            await _logService.LogAsync(
                settings,
                record.StoreId,
                FortnoxLogType.PaymentStatus,
                FortnoxLogLevel.Warning,
                $"Could not read payments for invoice {record.InvoiceNumber} (order {order.CustomOrderNumber}). {paymentResponse.Error}",
                paymentResponse.FormatDetails(),
                order.Id);
            return false;
        }

        // A null list or null amounts count as zero, so payments of 300 and null sum to 300; a net
        // sum of zero or less, such as 100 and -100, is treated as unpaid.
        var paid = (paymentResponse.Data ?? new List<FortnoxInvoicePayment>()).Sum(payment => payment.Amount ?? 0);
        if (paid <= 0)
        {
            await _logService.LogAsync(
                settings,
                record.StoreId,
                FortnoxLogType.PaymentStatus,
                FortnoxLogLevel.Warning,
                $"Invoice {record.InvoiceNumber} is not paid in Fortnox, order {order.CustomOrderNumber} left unchanged",
                paymentResponse.FormatDetails(),
                order.Id);
            return false;
        }

        // The record is saved before MarkOrderAsPaidAsync runs, and ??= keeps an earlier
        // PaymentRegisteredOnUtc instead of overwriting it.
        record.MarkedPaidOnUtc = DateTime.UtcNow;
        record.PaymentSyncStatus = FortnoxPaymentSyncStatus.Registered;
        record.PaymentRegisteredOnUtc ??= DateTime.UtcNow;
        await _orderSyncService.UpdateAsync(record);
        await _orderProcessingService.MarkOrderAsPaidAsync(order);
        await _logService.LogAsync(
            settings,
            record.StoreId,
            FortnoxLogType.PaymentStatus,
            FortnoxLogLevel.Success,
            $"Order {order.CustomOrderNumber} marked paid after payment in Fortnox for invoice {record.InvoiceNumber} " +
                $"(amount {paid:0.##}{(record.PaidOnUtc.HasValue ? $", {record.PaidOnUtc:yyyy-MM-dd HH:mm}" : "")})",
            paymentResponse.FormatDetails(),
            order.Id);
        await AddOrderNoteAsync(order.Id, $"Payment for invoice {record.InvoiceNumber} received in Fortnox.");
        return true;
    }

    /// <summary>
    /// Returns how many orders were marked paid in this pass, or zero when the feature is off.
    /// </summary>
    protected virtual async Task<int> RetryMarkOrdersPaidAsync(int storeId, FortnoxIntegrationSettings settings, FortnoxConnection connection)
    {
        if (!settings.MarkOrdersPaid)
            return 0;

        var markedPaid = 0;
        // Only records created within the last MarkPaidRetryDays days are fetched, at most
        // MarkPaidRetryBatchSize per call, so one pass stays bounded.
        var createdAfterUtc = DateTime.UtcNow.AddDays(-FortnoxIntegrationDefaults.MarkPaidRetryDays);
        var pending = await _orderSyncService.GetPaidNotMarkedAsync(storeId, createdAfterUtc, FortnoxIntegrationDefaults.MarkPaidRetryBatchSize);
        foreach (var record in pending)
            if (await TryMarkOrderPaidAsync(record, settings, connection))
                markedPaid++;

        return markedPaid;
    }
    #endregion

    #region Invoice status

    /// <summary>
    /// Applies invoice status.
    /// Returns: (Updated, MarkedPaid) - Updated=true if the invoice fields changed and the record was updated.
    /// </summary>
    protected virtual async Task<(bool Updated, bool MarkedPaid)> ApplyInvoiceStatusAsync(
        FortnoxOrderSync record,
        FortnoxInvoice invoice,
        FortnoxIntegrationSettings settings,
        FortnoxConnection connection)
    {
        // These values are captured before ApplyInvoiceFields overwrites them, so change detection
        // compares the old state with the new.
        var oldStatus = record.InvoiceStatus;
        var oldPaymentStatus = record.PaymentStatus;
        var oldBalance = record.InvoiceBalance;
        var oldIsBooked = record.IsBooked;

        ApplyInvoiceFields(record, invoice);

        // The status text is compared case-insensitively, so a change only in letter case does not
        // count as an update.
        var hasChanges = !string.Equals(oldStatus, record.InvoiceStatus, StringComparison.InvariantCultureIgnoreCase) ||
            oldPaymentStatus != record.PaymentStatus ||
            oldBalance != record.InvoiceBalance ||
            oldIsBooked != record.IsBooked;

        if (!hasChanges)
        {
            // An unchanged invoice is not saved here, but a Paid one still retries marking the
            // order paid; the && short-circuit skips the call for any other payment status.
            var markedPaid = record.PaymentStatus == FortnoxPaymentStatus.Paid &&
                await TryMarkOrderPaidAsync(record, settings, connection);
            return (false, markedPaid);
        }

        await _orderSyncService.UpdateAsync(record);

        // The cancellation warning is logged only on the transition into Voided, not on each poll
        // that sees it voided again.
        if (record.PaymentStatus == FortnoxPaymentStatus.Voided && oldPaymentStatus != FortnoxPaymentStatus.Voided)
        {
            await _logService.LogAsync(
                settings,
                record.StoreId,
                FortnoxLogType.PaymentStatus,
                FortnoxLogLevel.Warning,
                $"Invoice {record.InvoiceNumber} for order {record.OrderId} was cancelled in Fortnox",
                null,
                record.OrderId);
        }

        var markedPaidAfter = record.PaymentStatus == FortnoxPaymentStatus.Paid &&
            await TryMarkOrderPaidAsync(record, settings, connection);
        return (true, markedPaidAfter);
    }
    #endregion
}
