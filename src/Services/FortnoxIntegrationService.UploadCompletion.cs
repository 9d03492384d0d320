/*
 * Finishes a successful upload or adoption. It copies the Fortnox document's number, customer,
 * totals and status onto the sync record and compares Fortnox's total with the draft's expected
 * total. For an order, it links an existing invoice or creates one when the order is paid. It
 * builds the result returned to the caller, adds an order note, and starts cancellation handling
 * when the nopCommerce order is already cancelled. All warnings are collected in one list that
 * decides the outcome, the log level and the result text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    /// <summary>
    /// Marks the sync record Uploaded and writes the upload log. Shared by the fresh-upload and
    /// adoption paths.
    /// </summary>
    async Task<FortnoxUploadResult> CompleteUploadAsync(FortnoxOrderSync record, FortnoxInvoiceDraft draft,
        DocumentLookup document, FortnoxConnection connection, bool alreadyExisted, Order order,
        FortnoxIntegrationSettings settings, string details)
    {
        // A null draft gives an empty warning list, and every value taken from the draft below
        // falls back to what the record already holds.
        var warnings = draft?.Warnings.ToList() ?? new List<string>();

        record.Status = FortnoxSyncStatus.Uploaded;
        // When the lookup holds both an order and an invoice, the order wins.
        record.DocumentType = document.Order != null ? DocumentType.Order : DocumentType.Invoice;
        record.VatType = draft?.VatType ?? record.VatType;
        record.CurrencyCode = draft?.CurrencyCode ?? record.CurrencyCode;
        record.DatabaseNumber = connection.DatabaseNumber;
        // The first upload time is kept on repeated completion.
        record.UploadedOnUtc ??= DateTime.UtcNow;
        // The retry and uncertainty state is cleared, so the record leaves any retry queue.
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;
        record.UncertainSinceUtc = null;

        string documentKind;
        string documentNumber;

        if (document.Order != null)
        {
            documentKind = "order";

            var fortnoxOrder = document.Order;

            record.FortnoxOrderNumber = CommonHelper.EnsureMaximumLength(fortnoxOrder.DocumentNumber?.Trim(), FortnoxIntegrationDefaults.MaxNumberLength);

            //Fortnox assigns the customer number on creation, so the one we sent may not be the one on record.
            record.CustomerNumber = CommonHelper.EnsureMaximumLength(fortnoxOrder.CustomerNumber?.Trim() ?? draft?.Order?.CustomerNumber, FortnoxIntegrationDefaults.MaxCustomerNumberLength);
            // The total comes from Fortnox first, then from the draft, then from the stored value,
            // and the balance is set to the total.
            record.InvoiceTotal = fortnoxOrder.Total ?? draft?.ExpectedTotal ?? record.InvoiceTotal;
            record.InvoiceBalance = record.InvoiceTotal;
            record.InvoiceStatus = fortnoxOrder.Cancelled == true
                ? FortnoxInvoiceStatus.Cancelled
                : FortnoxInvoiceStatus.Pending;
            record.PaymentStatus = FortnoxPaymentStatus.None;
            record.DocumentStatus = FortnoxDocumentStatus.None;

            await _orderSyncService.UpdateAsync(record);

            // A gap above the rounding tolerance is only a warning and does not change the stored
            // total.
            if (draft != null
                && fortnoxOrder.Total.HasValue
                && Math.Abs(fortnoxOrder.Total.Value - draft.ExpectedTotal) > FortnoxIntegrationDefaults.RoundingTolerance)
            {
                warnings.Add($"Fortnox values the order at {fortnoxOrder.Total.Value:0.00} but nopCommerce at {draft.ExpectedTotal:0.00}. Check the customer's VAT treatment.");
            }

            // If Fortnox already invoiced the order, that invoice is linked. Otherwise a paid
            // order can be invoiced now when that setting is on.
            if (!string.IsNullOrWhiteSpace(fortnoxOrder.InvoiceReference) && fortnoxOrder.InvoiceReference != "0")
            {
                var invoiceResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, fortnoxOrder.InvoiceReference);
                if (invoiceResponse.IsSuccess && invoiceResponse.Data != null)
                {
                    warnings.AddRange(await LinkInvoiceAsync(record, order, settings, connection, invoiceResponse.Data));
                }
            }
            else if (settings.CreateInvoiceFromOrder && order != null && FortnoxInvoiceBuilder.IsPaid(order))
            {
                // A failure to create the invoice adds a warning and does not fail the upload.
                var (created, _, warning) = await CreateInvoiceFromFortnoxOrderAsync(record, order, settings, connection);
                if (!created && !string.IsNullOrEmpty(warning))
                    warnings.Add($"{warning} The order is still in Fortnox and can be invoiced manually.");
            }
        }
        else
        {
            documentKind = "invoice";

            var fortnoxInvoice = document.Invoice;

            //No order reference when the invoice is committed directly.
            record.FortnoxOrderNumber = null;

            // Linking fills the invoice fields of the record. Its warnings join the others.
            warnings.AddRange(await LinkInvoiceAsync(record, order, settings, connection, fortnoxInvoice));

            if (draft != null
                && (fortnoxInvoice.TotalToPay ?? fortnoxInvoice.Total) is { } fortnoxTotal
                && Math.Abs(fortnoxTotal - draft.ExpectedTotal) > FortnoxIntegrationDefaults.RoundingTolerance)
            {
                warnings.Add($"Fortnox values the invoice at {fortnoxTotal:0.00} {record.CurrencyCode} but nopCommerce at {draft.ExpectedTotal:0.00} {record.CurrencyCode}."
                    + (fortnoxInvoice.RoundOff is { } roundOff && roundOff != 0 ? $" Round-off: {roundOff:0.00}." : string.Empty));
            }
        }

        // The number is read after linking, so it reflects the document just stored.
        documentNumber = record.GetDocumentNumber();

        // An adopted document always counts as uploaded with warnings, even when the warning list
        // is empty.
        var outcome = alreadyExisted || warnings.Any()
            ? FortnoxUploadResult.UploadOutcome.UploadedWithWarnings
            : FortnoxUploadResult.UploadOutcome.Uploaded;

        var result = new FortnoxUploadResult
        {
            Outcome = outcome,
            InvoiceNumber = record.InvoiceNumber,
            FortnoxOrderNumber = record.FortnoxOrderNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            CustomerNumber = record.CustomerNumber,
            Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null,
        };

        var summary = alreadyExisted
            ? $"Order {order?.CustomOrderNumber} already existed in Fortnox as {documentKind} {documentNumber}; adopted."
            : $"Order {order?.CustomOrderNumber} uploaded as {documentKind} {documentNumber}. Status {record.InvoiceStatus}, total {record.InvoiceTotal:0.00} {record.CurrencyCode}, VAT {record.VatType}, customer {record.CustomerNumber}.";

        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.OrderUpload,
            warnings.Any() || alreadyExisted ? FortnoxLogLevel.Warning : FortnoxLogLevel.Success,
            summary + (warnings.Any() ? $" {string.Join(" ", warnings)}" : string.Empty), details: details,
            orderId: record.OrderId);

        await AddOrderNoteAsync(record.OrderId,
            $"Fortnox: {documentKind} {documentNumber}, {record.InvoiceStatus}.");

        // An order cancelled in nopCommerce before this point gets its cancellation handled now
        // that a Fortnox document exists.
        if (order != null && order.OrderStatus == OrderStatus.Cancelled)
        {
            await HandleOrderCancelledAsync(order);
        }

        return result;
    }
}
