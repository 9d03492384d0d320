/*
 * Refunds an order's Fortnox invoice either by cancelling it outright or by crediting it.
 * SendCreditInvoiceAsync re-reads the original invoice and works out how much is still open after
 * earlier created credits. For a full void of an unbooked invoice it cancels the invoice;
 * otherwise it recovers a credit invoice left by an earlier attempt through
 * FindCreatedCreditInvoiceAsync, or asks Fortnox to credit the whole invoice, and passes the
 * number and any partial amount to TryCreateIndependentCreditInvoiceAsync.
 * FinishCreditInvoiceAsync then books the credit invoice when allowed, marks voids on the order
 * record, registers a refund payment for other refund types and completes the refund. Results are
 * (true, false) for done, (false, false) for failed, (null, true) for postponed and (null, false)
 * for skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Customers;
using Nop.Data;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Methods

    /// <summary>
    /// Gets the number of the credit invoice Fortnox created: the credit action answers with the original invoice,
    /// which then refers to its newest credit invoice
    /// </summary>
    protected static string GetCreditInvoiceNumber(FortnoxInvoice invoice, string originalInvoiceNumber)
    {
        // With no response there is nothing to read, so the caller treats the credit invoice as
        // not identified.
        if (invoice == null)
            return null;

        // When the response is itself a credit document with a number other than the original,
        // that number is the credit invoice; e.g. original "1001" and a returned Credit document
        // "1002" gives "1002". Only the document number is trimmed before the comparison.
        if (invoice.Credit == true && !string.Equals(invoice.DocumentNumber?.Trim(), originalInvoiceNumber, StringComparison.InvariantCulture))
            return invoice.DocumentNumber?.Trim();

        // A blank reference, "0" or one equal to the original number means no credit invoice is
        // linked; a reference of " 1005 " yields "1005".
        var reference = invoice.CreditInvoiceReference?.Trim();
        return string.IsNullOrEmpty(reference) || reference == "0" || reference == originalInvoiceNumber ? null : reference;
    }

    /// <summary>
    /// Looks for a credit invoice an earlier attempt of the refund created: the original invoice's newest credit invoice,
    /// unless another refund already owns it
    /// </summary>
    protected virtual async Task<DocumentLookup> FindCreatedCreditInvoiceAsync(FortnoxRefundSync refund, FortnoxOrderSync record, FortnoxConnection connection)
    {
        // A lookup left with no Invoice and no failure tells the caller that nothing can be
        // recovered and a new credit invoice must be created.
        var lookup = new DocumentLookup();
        // The original invoice is read first because only it points at its newest credit invoice.
        var originalResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, record.InvoiceNumber);
        // Fail carries this response's failure to the caller, which postpones or fails the refund
        // depending on it.
        if (!originalResponse.IsSuccess || originalResponse.Data == null)
            return lookup.Fail(originalResponse);

        var creditNumber = GetCreditInvoiceNumber(originalResponse.Data, record.InvoiceNumber);
        if (string.IsNullOrEmpty(creditNumber))
            return lookup;

        // If any other refund in the same Fortnox database already stores this credit number, the
        // document belongs to that refund and this one must create its own; no owner, or only this
        // refund as owner, lets it be reused.
        var owners = await _orderSyncService.GetRefundsByCreditInvoiceNumbersAsync(connection.DatabaseNumber, new[] { creditNumber });
        if (owners.Any(owner => owner.Id != refund.Id))
            return lookup;

        // The credit invoice itself is read to learn whether it was cancelled and to record its
        // details.
        var creditResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, creditNumber);
        if (!creditResponse.IsSuccess || creditResponse.Data == null)
            return lookup.Fail(creditResponse);

        // A cancelled credit invoice is not recovered: a null Invoice makes the caller create a
        // fresh one, while Details still records what was read.
        lookup.Invoice = creditResponse.Data.Cancelled == true ? null : creditResponse.Data;
        lookup.Details = creditResponse.FormatDetails();
        return lookup;
    }

    /// <summary>
    /// Completes a refund whose CreditInvoiceNumber is already saved; it always ends by completing
    /// the refund and returning (true, false), so bookkeeping and payment problems only become
    /// warnings.
    /// </summary>
    protected virtual async Task<(bool? Result, bool Postponed)> FinishCreditInvoiceAsync(
        FortnoxRefundSync refund, FortnoxOrderSync record, Order order,
        FortnoxIntegrationSettings settings, FortnoxConnection connection,
        List<string> details, List<string> warnings, string message)
    {
        // Method and database number are set again here so the refund row saved below carries them
        // on every path that reaches this method.
        refund.RefundMethod = FortnoxRefundMethod.CreditInvoice;
        refund.DatabaseNumber = connection.DatabaseNumber;

        //check the credit invoice's booking state - a newly created credit invoice can arrive already booked
        var creditResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, refund.CreditInvoiceNumber);
        if (creditResponse.IsSuccess && creditResponse.Data != null)
        {
            // A missing Booked flag counts as unbooked; if the read fails, the stored IsBooked
            // value decides whether bookkeeping is tried.
            refund.IsBooked = creditResponse.Data.Booked ?? false;
            refund.CreditInvoiceStatus = GetInvoiceStatus(creditResponse.Data);
        }
        // Bookkeeping runs only when the settings allow it and the credit invoice isn't booked
        // yet; a failure is logged as a warning because the credit invoice itself already exists.
        if (CanBookkeepInvoices(settings) && !refund.IsBooked)
        {
            var bookkeepResponse = await _fortnoxHttpClient.BookkeepInvoiceAsync(connection, refund.CreditInvoiceNumber);
            details.Add(bookkeepResponse.FormatDetails());
            if (bookkeepResponse.IsSuccess)
            {
                refund.IsBooked = true;
                // When the bookkeeping response has no data the status is reset to an empty
                // string.
                refund.CreditInvoiceStatus = bookkeepResponse.Data != null ? GetInvoiceStatus(bookkeepResponse.Data) : "";
            }
            else
            {
                var bookkeepWarning = $"Credit invoice {refund.CreditInvoiceNumber} created, but bookkeeping failed: {bookkeepResponse.Error}.";
                warnings.Add(bookkeepWarning);
                await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.Bookkeeping, FortnoxLogLevel.Warning, bookkeepWarning, bookkeepResponse.FormatDetails(), refund.OrderId, null);
            }
        }
        // The refund is saved before the order record and payment steps, so its booking state
        // survives a failure in them.
        await _orderSyncService.UpdateRefundAsync(refund);

        //a void marks the order sync record as voided
        if (refund.RefundType == FortnoxRefundType.Void && record.Status != FortnoxSyncStatus.Voided)
        {
            record.Status = FortnoxSyncStatus.Voided;
            record.InvoiceStatus = FortnoxInvoiceStatus.Cancelled;
            await _orderSyncService.UpdateAsync(record);
        }
        // Voids register no refund payment; partial and full refunds register refund.Amount, and
        // any error returned is kept as a warning rather than failing the refund.
        if (refund.RefundType != FortnoxRefundType.Void)
        {
            var settleError = await RegisterRefundPaymentIfNeededAsync(settings, connection, refund, refund.Amount, record, order);
            if (!string.IsNullOrEmpty(settleError))
                warnings.Add(settleError);
        }

        // Details are joined with a blank line between responses for the completion log.
        await CompleteRefundAsync(refund, order, settings, message, string.Join($"{Environment.NewLine}{Environment.NewLine}", details), warnings);
        return (true, false);
    }

    /// <summary>
    /// Entry point for refunding through Fortnox invoices; orderRefunds is the order's full refund
    /// list, used for earlier credits and for this refund's position.
    /// </summary>
    protected virtual async Task<(bool? Result, bool Postponed)> SendCreditInvoiceAsync(
        FortnoxRefundSync refund, FortnoxOrderSync record, Order order,
        FortnoxIntegrationSettings settings, FortnoxConnection connection,
        IList<FortnoxRefundSync> orderRefunds)
    {
        var invoiceResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, record.InvoiceNumber);
        var invoice = invoiceResponse.Data;
        if (!invoiceResponse.IsSuccess || invoice == null)
        {
            // Connection problems postpone the refund for a later retry; any other read failure
            // fails it.
            if (invoiceResponse.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, invoiceResponse.Error, invoiceResponse.RetryAtUtc);
                return (null, true);
            }
            await FailRefundAsync(refund, order, settings, $"The original invoice {record.InvoiceNumber} could not be read: {invoiceResponse.Error}", invoiceResponse.FormatDetails(), true);
            return (false, false);
        }

        // The order record is refreshed from the live invoice and saved before any decision, so
        // later checks and the stored record agree.
        ApplyInvoiceFields(record, invoice);
        await _orderSyncService.UpdateAsync(record);

        //a cancelled invoice cannot be credited
        if (invoice.Cancelled == true)
        {
            // A skip returns (null, false): neither success nor failure, and no retry.
            await SkipRefundAsync(refund, order, settings, $"The original invoice {record.InvoiceNumber} has been cancelled - no credit invoice was created.");
            return (null, false);
        }

        var details = new List<string> { invoiceResponse.FormatDetails() };
        var warnings = new List<string>();

        //earlier credit invoices reduce what is left to cancel
        var alreadyCredited = orderRefunds
            .Where(item => item.Id != refund.Id && item.RefundType != FortnoxRefundType.Void && item.Status == FortnoxRefundStatus.Created)
            .Sum(item => item.Amount);
        // alreadyCredited sums the amounts of the order's other non-void refunds in Created
        // status. partialAmount is set, rounded to two decimals, only for partial refunds; a full
        // refund leaves it null so the whole invoice is credited.
        var partialAmount = refund.RefundType == FortnoxRefundType.Partial ? FortnoxInvoiceBuilder.Round2(refund.Amount) : (decimal?)null;
        // A void after earlier credits turns into a credit of the remainder; e.g. 1000 to pay with
        // 300 already credited gives a balance of 700, which becomes both refund.Amount and
        // partialAmount, while 1000 already credited gives 0 and the refund is skipped.
        if (refund.RefundType == FortnoxRefundType.Void && alreadyCredited > 0)
        {
            // The open amount prefers TotalToPay, then Total, then the invoice total stored on the
            // record.
            var openAmount = invoice.TotalToPay ?? invoice.Total ?? record.InvoiceTotal;
            var balance = FortnoxInvoiceBuilder.Round2(openAmount - alreadyCredited);
            if (balance <= 0)
            {
                await SkipRefundAsync(refund, order, settings, $"Nothing is left to cancel on invoice {record.InvoiceNumber} - earlier credits cover the whole amount.");
                return (null, false);
            }
            refund.Amount = balance;
            partialAmount = balance;
        }

        // With neither TotalToPay nor Total the balance used for the cancel check is 0.
        var currentBalance = invoice.TotalToPay ?? invoice.Total ?? 0;

        //whole amount left on an unbooked invoice - just remove it instead of crediting
        if (refund.RefundType == FortnoxRefundType.Void && alreadyCredited == 0
            && invoice.Booked != true
            && (invoice.Balance ?? currentBalance) == currentBalance)
        {
            //a reference-filled invoice may hide a credit invoice created by a previous attempt - look before cancelling
            var isReferenceFilled = !string.IsNullOrWhiteSpace(invoice.CreditInvoiceReference)
                && invoice.CreditInvoiceReference != "0";
            // Cancelling is considered only for a void with no earlier credits, on an unbooked
            // invoice whose Balance (missing counts as equal) matches the amount to pay; with a
            // credit reference present nothing is cancelled here.
            if (isReferenceFilled)
            {
                //recover the already created credit invoice instead of cancelling - fall through to the normal flow
            }
            else
            {
                // Cancelling removes the whole invoice in one call, so no credit invoice is
                // created on this path.
                var cancel = await _fortnoxHttpClient.CancelInvoiceAsync(connection, record.InvoiceNumber);
                details.Add(cancel.FormatDetails());
                if (cancel.IsSuccess)
                {
                    // On success the record is marked voided in sync, payment and invoice status,
                    // and the refund completes with no warnings.
                    refund.RefundMethod = FortnoxRefundMethod.InvoiceCancelled;
                    refund.DatabaseNumber = connection.DatabaseNumber;
                    record.Status = FortnoxSyncStatus.Voided;
                    record.PaymentStatus = FortnoxPaymentStatus.Voided;
                    record.InvoiceStatus = FortnoxInvoiceStatus.Cancelled;
                    await _orderSyncService.UpdateAsync(record);
                    await CompleteRefundAsync(refund, order, settings, $"{DescribeRefund(refund, order)} The invoice {record.InvoiceNumber} was cancelled.", string.Join($"{Environment.NewLine}{Environment.NewLine}", details), null);
                    return (true, false);
                }
                // A connection problem postpones instead of falling through, so a cancel that may
                // still land isn't followed by a credit.
                if (cancel.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, cancel.Error, cancel.RetryAtUtc);
                    return (null, true);
                }
                // Other cancel failures don't stop the refund: the warning is kept and the flow
                // goes on to credit the invoice.
                warnings.Add($"Cancelling invoice {record.InvoiceNumber} failed: {cancel.Error}.");
            }
        }

        //recover an already created (and possibly booked) credit invoice before creating a new one
        string? creditNumber = null;
        // Only a retry or a refund carrying the uncertainty marker searches Fortnox; a clean first
        // attempt goes straight to creation.
        if (refund.UncertainSinceUtc != null || refund.Attempts > 0)
        {
            //a later retry must look because an earlier attempt failed; a first attempt can trust only its marker
            var lookup = await FindCreatedCreditInvoiceAsync(refund, record, connection);
            // StopRun postpones rather than fails, so the lookup is repeated later before anything
            // is created.
            if (lookup.StopRun)
            {
                await PostponeRefundAsync(refund, settings, lookup.Error, lookup.RetryAtUtc);
                return (null, true);
            }
            // Any other lookup error fails the refund, since creating without knowing what exists
            // could credit twice.
            if (!string.IsNullOrEmpty(lookup.Error))
            {
                await FailRefundAsync(refund, order, settings, $"Looking up an existing credit invoice failed: {lookup.Error}", lookup.Details, true);
                return (false, false);
            }
            // creditNumber stays null when nothing can be recovered, which leads into the create
            // step below.
            creditNumber = lookup.Invoice?.DocumentNumber?.Trim();
        }

        //position of this refund among the order's refunds
        var sequence = Math.Max(1, orderRefunds.Select(item => item.Id).ToList().IndexOf(refund.Id) + 1);

        //if nothing to recover, mark the attempt as uncertain BEFORE the create call --
        //if the process dies before saving, the next attempt discovers the marker and looks
        if (string.IsNullOrWhiteSpace(creditNumber))
        {
            // The marker is stamped with the current UTC time and saved before the create call.
            refund.UncertainSinceUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateRefundAsync(refund);

            //create a credit invoice for the whole invoice
            var response = await _fortnoxHttpClient.CreditInvoiceAsync(connection, record.InvoiceNumber);
            details.Add(response.FormatDetails());
            // The credit number is read through GetCreditInvoiceNumber, which handles both a
            // credit document and an original pointing at its credit.
            creditNumber = response.IsSuccess ? GetCreditInvoiceNumber(response.Data, record.InvoiceNumber) : null;
            if (string.IsNullOrWhiteSpace(creditNumber))
            {
                //clear the mark only on a definite non-creation - keep it if Fortnox may have created the document
                var keepMark = response.IsUncertain || response.IsSuccess;
                // keepMark is true for an uncertain response or a success without an identifiable
                // number, where Fortnox may hold the document; only a definite failure clears the
                // marker.
                if (!keepMark)
                    refund.UncertainSinceUtc = null;
                // Connection problems postpone even when the marker is kept, so the next attempt
                // starts with a lookup.
                if (response.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                    return (null, true);
                }
                // When the marker is kept the message says the refund stays blocked, because later
                // attempts will keep searching instead of creating.
                await FailRefundAsync(refund, order, settings, (response.IsSuccess ? "The credit invoice could not be identified in the Fortnox response" : (response.Error ?? "Unknown error")) + (keepMark ? ". The refund stays blocked - reconcile manually" : ""), string.Join($"{Environment.NewLine}{Environment.NewLine}", details), true);
                return (false, false);
            }
        }

        //save the marker on its own - a later failure must not drag it back to null
        refund.CreditInvoiceNumber = CommonHelper.EnsureMaximumLength(creditNumber, FortnoxIntegrationDefaults.MaxNumberLength)!;
        // The number, truncated to MaxNumberLength, is saved together with method and database
        // before the adjustment call, so a failure there leaves it for the next attempt to find.
        refund.RefundMethod = FortnoxRefundMethod.CreditInvoice;
        refund.DatabaseNumber = connection.DatabaseNumber;
        await _orderSyncService.UpdateRefundAsync(refund);

        // sequence is this refund's 1-based position in orderRefunds, and 1 when it isn't listed
        // (IndexOf -1 plus 1 is 0, raised to 1); e.g. the third refund gets 3.
        var adjustment = await TryCreateIndependentCreditInvoiceAsync(settings, connection, creditNumber, invoice, refund, partialAmount, record, order, sequence, details);
        warnings.AddRange(adjustment.InfoEntries);
        // The adjustment's info entries are kept as warnings even when it succeeds.
        if (!string.IsNullOrEmpty(adjustment.ErrorMessage))
        {
            if (adjustment.ConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, adjustment.ErrorMessage, adjustment.RetryAt);
                return (null, true);
            }
            //keep the marker, the next attempt looks for the document
            await FailRefundAsync(refund, order, settings, adjustment.ErrorMessage, string.Join($"{Environment.NewLine}{Environment.NewLine}", details), false);
            // The final false keeps the stored credit number, unlike the earlier failures that
            // pass true.
            return (false, false);
        }
        //the adjustment may return a different document number
        refund.CreditInvoiceNumber = CommonHelper.EnsureMaximumLength(adjustment.CreditNumber, FortnoxIntegrationDefaults.MaxNumberLength)!;
        // The refund is saved again because the adjustment's number replaces the one stored above.
        await _orderSyncService.UpdateRefundAsync(refund);

        // The completion message shows partialAmount when set, otherwise refund.Amount, with two
        // decimals.
        return await FinishCreditInvoiceAsync(refund, record, order, settings, connection, details, warnings,
            $"{DescribeRefund(refund, order)} A credit invoice {refund.CreditInvoiceNumber} for {(partialAmount ?? refund.Amount):0.00} was created for invoice {record.InvoiceNumber}.");
    }

    #endregion
}
