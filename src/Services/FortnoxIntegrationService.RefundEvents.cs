/*
 * Records refunds and voids of uploaded orders as refund sync rows for later upload.
 * HandleOrderRefundedAsync and HandleOrderCancelledAsync insert Pending rows when a refund or
 * cancellation is reported, and they log any exception instead of rethrowing it.
 * FindMissedRefundsAsync pages through a store's refunded or cancelled orders and asks
 * GetMissedRefund whether a row is missing. AddMissedRefundAsync then inserts an Abandoned row
 * with a warning log and an order note, rather than a row that will be sent.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Refund Sync

    /// <summary>
    /// Creates a warning-only refund record when we lack enough context to send the refund automatically
    /// </summary>
    protected virtual async Task AddMissedRefundAsync(Order order, FortnoxIntegrationSettings settings, FortnoxRefundType refundType, decimal amount, string reason)
    {
        // One timestamp is used for both the created and the updated time.
        var utcNow = DateTime.UtcNow;

        // The row is Abandoned with no refund method, its amount is rounded to 4 decimals, and its
        // error text is cut to 4000 characters.
        var refund = new FortnoxRefundSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            RefundType = refundType,
            Status = FortnoxRefundStatus.Abandoned,
            RefundMethod = FortnoxRefundMethod.None,
            Amount = Math.Round(amount, 4),
            LastError = CommonHelper.EnsureMaximumLength($@"{reason}. See the warning below on why.", 4000),
            CreatedOnUtc = utcNow,
            UpdatedOnUtc = utcNow
        };

        await _orderSyncService.InsertRefundAsync(refund);
        // The same text goes to the plugin log and to an order note.
        await _logService.LogAsync(settings, order.StoreId, FortnoxLogType.CreditInvoice, FortnoxLogLevel.Warning, $"{DescribeRefund(refund, order)}: {refund.LastError}", null, order.Id);
        await AddOrderNoteAsync(order.Id, $"{DescribeRefund(refund, order)}: {refund.LastError}");
    }

    /// <summary>
    /// Finds synced orders that went through a refund-ish process without us receiving the usual nopCommerce event
    /// </summary>
    protected virtual async Task FindMissedRefundsAsync(Store store, FortnoxIntegrationSettings settings, DateTime createdFromUtc)
    {
        // The scan does nothing unless at least one of the two features is on.
        if (!settings.SyncRefunds && !settings.VoidCancelledOrders)
            return;

        // Each scenario filters on payment status for refunds or on order status for
        // cancellations; a null list leaves that status unfiltered.
        var scenarios = new List<(List<int> orderStatusIds, List<int> paymentStatusIds)>();

        if (settings.SyncRefunds)
            scenarios.Add((null, new List<int> { (int)PaymentStatus.PartiallyRefunded, (int)PaymentStatus.Refunded }));

        if (settings.VoidCancelledOrders)
            scenarios.Add((new List<int> { (int)OrderStatus.Cancelled }, null));

        // Paging restarts at zero for each scenario, so an order that is both refunded and
        // cancelled can be checked twice.
        foreach (var (orderStatusIds, paymentStatusIds) in scenarios)
        {
            var pageIndex = 0;

            while (true)
            {
                var orders = await _orderService.SearchOrdersAsync(
                    storeId: store.Id,
                    createdFromUtc: createdFromUtc,
                    osIds: orderStatusIds,
                    psIds: paymentStatusIds,
                    pageIndex: pageIndex,
                    pageSize: FortnoxIntegrationDefaults.ScanPageSize);

                var orderIds = orders.Select(order => order.Id).ToArray();
                // Sync records and refunds for the whole page are loaded in two queries and
                // indexed by order id.
                var records = (await _orderSyncService.GetByOrderIdsAsync(orderIds)).ToDictionary(record => record.OrderId);
                var refunds = (await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);

                foreach (var order in orders)
                {
                    // Only orders whose record was uploaded and has a document can have a missed
                    // refund.
                    if (!records.TryGetValue(order.Id, out var record) || record.Status != FortnoxSyncStatus.Uploaded || !record.HasDocument())
                        continue;

                    // The cancellation scenario is the only one without payment status filters.
                    var cancellation = paymentStatusIds == null;
                    var missedRefund = GetMissedRefund(order, record, refunds[order.Id].ToList(), cancellation);

                    // An order with any note from the last ten minutes is left for a later scan.
                    if (missedRefund != null && !(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any(note => note.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-10)))
                    {
                        // Re-read so a refund recorded in the meantime is not added twice
                        var latestRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                        // A refund recorded since the page was loaded makes GetMissedRefund return
                        // null here, so no second row is added.
                        missedRefund = GetMissedRefund(order, record, latestRefunds, cancellation);

                        if (missedRefund != null)
                            await AddMissedRefundAsync(order, settings, missedRefund.Value.type, missedRefund.Value.amount, missedRefund.Value.reason);
                    }
                }

                // The loop ends after the last page.
                if (!orders.HasNextPage)
                    break;

                pageIndex++;
            }
        }
    }

    /// <summary>
    /// Records credit invoices that nopCommerce may or may not have sent to Fortnox
    /// </summary>
    public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount)
    {
        // A null order or a zero or negative amount is ignored.
        if (order == null || amount <= decimal.Zero)
            return;

        try
        {
            var settings = await _stateService.LoadSettingsAsync(order.StoreId);

            if (!settings.Enabled || !settings.SyncRefunds)
                return;

            var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            // The refund is Full only when no earlier non-void refund exists and the amount
            // reaches the order total within 0.005; a total of 500.00 refunded with 499.996 is
            // Full, while a second refund after a partial one is Partial.
            var fullRefund = !refunds.Where(refund => refund.RefundType != FortnoxRefundType.Void).ToList().Any() && amount >= order.OrderTotal - 0.005m;
            var utcNow = DateTime.UtcNow;

            await _orderSyncService.InsertRefundAsync(new FortnoxRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = fullRefund ? FortnoxRefundType.Full : FortnoxRefundType.Partial,
                Status = FortnoxRefundStatus.Pending,
                RefundMethod = FortnoxRefundMethod.None,
                Amount = Math.Round(amount, 4),
                CreatedOnUtc = utcNow,
                UpdatedOnUtc = utcNow
            });
        }
        catch (Exception exception)
        {
            // Errors are written to both the plugin log and the nopCommerce log and not rethrown.
            await LogMessageAsync($"Failed to record credit invoice for order #{order.Id} and amount {amount}. {exception.Message}");
            await _logger.ErrorAsync($"Failed to record credit invoice for Fortnox order export (Amount: {amount}) (Order number: {order.CustomOrderNumber})", exception);
        }
    }

    /// <summary>
    /// Records a pending void for a cancelled order that was uploaded to Fortnox
    /// </summary>
    public virtual async Task HandleOrderCancelledAsync(Order order)
    {
        if (order == null)
            return;

        try
        {
            var settings = await _stateService.LoadSettingsAsync(order.StoreId);

            if (!settings.Enabled || !settings.VoidCancelledOrders)
                return;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // A missing record makes record?.Status null, so the method returns before HasDocument
            // is reached.
            if (record?.Status != FortnoxSyncStatus.Uploaded || !record.HasDocument())
                return;

            var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);

            // A Void or Full row that is not Skipped already covers the order, so no new void is
            // added; Skipped rows do not block.
            if (refunds.Any(refund => refund.RefundType == FortnoxRefundType.Void && refund.Status != FortnoxRefundStatus.Skipped)
                || refunds.Any(refund => refund.RefundType == FortnoxRefundType.Full && refund.Status != FortnoxRefundStatus.Skipped))
                return;

            var utcNow = DateTime.UtcNow;

            // The void amount comes from the invoice total on the sync record, not from the order
            // total.
            await _orderSyncService.InsertRefundAsync(new FortnoxRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = FortnoxRefundType.Void,
                Status = FortnoxRefundStatus.Pending,
                RefundMethod = FortnoxRefundMethod.None,
                Amount = Math.Round(record.InvoiceTotal, 4),
                CreatedOnUtc = utcNow,
                UpdatedOnUtc = utcNow
            });
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Failed to record Fortnox void for order #{order.Id}. {exception.Message}");
            await _logger.ErrorAsync($"Failed to record Fortnox void for order (Order number: {order.CustomOrderNumber})", exception);
        }
    }

    #endregion
}
