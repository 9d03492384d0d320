/*
 * Carries out one queued refund against Fortnox. It checks, in order, that the nopCommerce order,
 * its sync record and its uploaded document exist, and that sync is enabled and the database
 * matches. Each refund then ends in one of two ways. If the Fortnox order was never invoiced, the
 * order is cancelled for a void or the refund is skipped. Otherwise the order's invoice is linked
 * and a credit invoice is sent. The result tuple uses true for done, false for failed, and null
 * for skipped or postponed, and its second value flags a connection problem. A static helper
 * compares nopCommerce's refund totals with the refunds already recorded and works out any refund
 * that was never queued.
 */
using System.Collections.Concurrent;
using System.Data;
using Microsoft.AspNetCore.Http;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public partial class FortnoxIntegrationService : IFortnoxIntegrationService
    {
        // ============ Refund sync processing ============

        protected virtual async Task<(bool? success, bool connectionError)> SendRefundAsync(
            FortnoxRefundSync refund,
            FortnoxIntegrationSettings settings,
            FortnoxConnection connection,
            UploadSource source)
        {
            // A refund whose order has been deleted can never be applied, so it is skipped instead
            // of failed.
            var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
            if (order == null)
            {
                await SkipRefundAsync(refund, null, settings, "Order no longer exists.");
                return (null, false);
            }

            var record = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);
            // A credit invoice number means an earlier attempt already created the credit invoice.
            // Only the finishing steps are repeated, with empty warning lists, so no second credit
            // invoice is made.
            if (record != null && !string.IsNullOrWhiteSpace(refund.CreditInvoiceNumber))
            {
                return await FinishCreditInvoiceAsync(refund, record, order, settings, connection, new List<string>(), new List<string>(), $"{DescribeRefund(refund, order)} Credit invoice {refund.CreditInvoiceNumber}.");
            }

            // A refund needs an uploaded document. Missing records, missing documents and any
            // other status end in the branches below.
            if (record == null || !record.HasDocument() || record.Status != FortnoxSyncStatus.Uploaded)
            {
                // A document that is still pending or has failed may be uploaded later. The refund
                // is deferred by 10 minutes and is neither skipped nor counted as failed.
                if (record != null && (record.Status == FortnoxSyncStatus.Pending ||
                    record.Status == FortnoxSyncStatus.Failed))
                {
                    refund.LastError = "The order document is not linked yet; retry once it has been sent.";
                    refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(10);
                    await _orderSyncService.UpdateRefundAsync(refund);
                    return (null, false);
                }

                await SkipRefundAsync(refund, order, settings,
                    record?.Status == FortnoxSyncStatus.Voided
                        ? "The original order document was voided in Fortnox."
                        : "The order document was not uploaded to Fortnox.");
                return (null, false);
            }

            // Voids depend on the cancellation setting and other refunds on the refund setting. A
            // manual run ignores both settings.
            if ((refund.RefundType == FortnoxRefundType.Void ? !settings.VoidCancelledOrders : !settings.SyncRefunds) &&
                source != UploadSource.Manual)
            {
                await SkipRefundAsync(refund, order, settings,
                    refund.RefundType == FortnoxRefundType.Void
                        ? "Automatic cancellation sync is disabled."
                        : "Automatic refund sync is disabled.");
                return (null, false);
            }

            // Only mutate a document in the same Fortnox account where it was created/uploaded.
            if (record.DatabaseNumber > 0 && connection.DatabaseNumber > 0 &&
                record.DatabaseNumber != connection.DatabaseNumber)
            {
                // A zero database number on either side means the database is unknown, and then
                // this check is skipped.
                await SkipRefundAsync(refund, order, settings,
                    $"Order {record.GetDocumentNumber()} belongs to Fortnox database {record.DatabaseNumber}, " +
                    "but the active connection is a different database. Switch back to that database and press Sync refunds again.");
                return (null, false);
            }

            // The record holds only a Fortnox order, so that order is read to see whether Fortnox
            // has invoiced it since the upload.
            if (!record.HasInvoice())
            {
                var orderResponse = await _fortnoxHttpClient.GetOrderAsync(connection, record.FortnoxOrderNumber);
                if (!orderResponse.IsSuccess || orderResponse.Data == null)
                {
                    // Connection problems postpone the refund and flag the run. Any other read
                    // error is a retryable failure.
                    if (orderResponse.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, orderResponse.Error, orderResponse.RetryAtUtc);
                        return (null, true);
                    }

                    await FailRefundAsync(refund, order, settings,
                        $"The Fortnox order {record.FortnoxOrderNumber} could not be read. {orderResponse.Error}",
                        orderResponse.FormatDetails(), retryable: true);
                    return (false, false);
                }

                var fortnoxOrder = orderResponse.Data;
                // Fortnox uses "0" as well as an empty value to mean the order has no invoice.
                if (!string.IsNullOrWhiteSpace(fortnoxOrder.InvoiceReference) &&
                    fortnoxOrder.InvoiceReference != "0")
                {
                    // the order has been invoiced, link that invoice first
                    var invoiceResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, fortnoxOrder.InvoiceReference);
                    if (!invoiceResponse.IsSuccess || invoiceResponse.Data == null)
                    {
                        if (invoiceResponse.IsConnectionProblem)
                        {
                            await PostponeRefundAsync(refund, settings, invoiceResponse.Error, invoiceResponse.RetryAtUtc);
                            return (null, true);
                        }

                        await FailRefundAsync(refund, order, settings,
                            $"The Fortnox invoice {fortnoxOrder.InvoiceReference} could not be read. {invoiceResponse.Error}",
                            invoiceResponse.FormatDetails(), retryable: true);
                        return (false, false);
                    }

                    // Once the invoice is linked on the record, control falls through to the
                    // credit invoice path below.
                    await LinkInvoiceAsync(record, order, settings, connection, invoiceResponse.Data);
                }
                else
                {
                    // A cancelled, uninvoiced order leaves nothing to credit or cancel.
                    if (fortnoxOrder.Cancelled == true)
                    {
                        await SkipRefundAsync(refund, order, settings,
                            $"The Fortnox order {record.FortnoxOrderNumber} is already cancelled; there is no invoice to credit.");
                        return (null, false);
                    }

                    // A void of an uninvoiced order cancels the Fortnox order itself, because
                    // there is no invoice to credit.
                    if (refund.RefundType == FortnoxRefundType.Void)
                    {
                        var cancelResponse = await _fortnoxHttpClient.CancelOrderAsync(connection, record.FortnoxOrderNumber);
                        if (!cancelResponse.IsSuccess)
                        {
                            if (cancelResponse.IsConnectionProblem)
                            {
                                await PostponeRefundAsync(refund, settings, cancelResponse.Error, cancelResponse.RetryAtUtc);
                                return (null, true);
                            }

                            await FailRefundAsync(refund, order, settings,
                                $"The Fortnox order {record.FortnoxOrderNumber} could not be cancelled. {cancelResponse.Error}",
                                cancelResponse.FormatDetails(), retryable: true);
                            return (false, false);
                        }

                        // The refund is recorded as an order cancellation, and the record is
                        // marked voided in its sync, invoice and payment statuses, so that later
                        // status checks and refunds treat it as cancelled.
                        refund.RefundMethod = FortnoxRefundMethod.OrderCancelled;
                        refund.DatabaseNumber = connection.DatabaseNumber;
                        record.Status = FortnoxSyncStatus.Voided;
                        record.InvoiceStatus = FortnoxInvoiceStatus.Cancelled;
                        record.PaymentStatus = FortnoxPaymentStatus.Voided;
                        await _orderSyncService.UpdateAsync(record);

                        await CompleteRefundAsync(refund, order, settings,
                            $"{DescribeRefund(refund, order)} as the Fortnox order {record.FortnoxOrderNumber}.",
                            cancelResponse.FormatDetails(), null);
                        return (true, false);
                    }

                    // A full or partial refund cannot be applied to an order that has no invoice.
                    await SkipRefundAsync(refund, order, settings,
                        $"The Fortnox order {record.FortnoxOrderNumber} has no invoice to credit.");
                    return (null, false);
                }
            }

            // All refund rows of the order are loaded only now, after any invoice linking, and
            // passed on with the refund being sent.
            var existingRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            return await SendCreditInvoiceAsync(refund, record, order, settings, connection, existingRefunds);
        }

        /// <summary>
        /// Returns null when Fortnox already has every refund it should have. Otherwise it returns
        /// the type, amount and reason of the refund that was never queued.
        /// </summary>
        protected static (FortnoxRefundType type, decimal amount, string reason)? GetMissedRefund(
            Order order,
            FortnoxOrderSync record,
            IList<FortnoxRefundSync> orderRefunds,
            bool cancellation)
        {
            if (cancellation)
            {
                // A cancellation counts as handled once a void exists or a full refund exists that
                // was not skipped.
                if (orderRefunds.Any(refund => refund.RefundType == FortnoxRefundType.Void) ||
                    orderRefunds.Any(refund => refund.RefundType == FortnoxRefundType.Full && refund.Status != FortnoxRefundStatus.Skipped))
                {
                    return null;
                }

                // A missed cancellation voids the whole invoice total held on the record.
                return (FortnoxRefundType.Void, record.InvoiceTotal,
                    "The order has been cancelled in nopCommerce but the matching Fortnox document has not been cancelled.");
            }

            var instructedRefunds = orderRefunds.Where(refund => refund.RefundType != FortnoxRefundType.Void).ToList();
            // Void rows are left out of the sum. Example: refunded 300.00 against queued refunds
            // of 100.00 and 50.00 gives a difference of 150.00, and a difference of zero or less
            // gives null.
            var difference = Math.Round(order.RefundedAmount - instructedRefunds.Sum(refund => refund.Amount), 2, MidpointRounding.AwayFromZero);
            if (difference <= decimal.Zero)
            {
                return null;
            }

            // A refund is full only when nothing was queued before and the difference covers the
            // order total within 0.005. Example: a total of 499.99 with a difference of 499.99 is
            // Full, and any earlier refund makes it Partial.
            var isFullRefund = !instructedRefunds.Any() && difference >= order.OrderTotal - 0.005m;
            return (isFullRefund ? FortnoxRefundType.Full : FortnoxRefundType.Partial, difference,
                $"nopCommerce reports a refunded amount of {order.RefundedAmount:0.00} while Fortnox has been instructed for {instructedRefunds.Sum(refund => refund.Amount):0.00}.");
        }
    }
}
