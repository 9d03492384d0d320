/*
 * Ties nopCommerce orders to Fortnox invoices and keeps each order's sync record in step with
 * them. One path creates an invoice from an existing Fortnox order, or falls back to an invoice
 * that order already references, and then links it. Linking copies the invoice fields onto the
 * record, bookkeeps the invoice when settings allow, sets first-link follow-up statuses, saves the
 * record and requeues skipped refunds. A separate lookup searches Fortnox for an order or invoice
 * carrying the order's external reference, skipping documents another order's record or a refund
 * already claims.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Microsoft.Extensions.Configuration;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Invoice creation, linking and bookkeeping

    protected virtual async Task<DocumentLookup> FindCreatedDocumentAsync(FortnoxOrderSync record,
        FortnoxIntegrationSettings settings, FortnoxConnection connection)
    {
        // Returned empty when nothing matches; a failed Fortnox call is returned through Fail with
        // that response instead.
        DocumentLookup lookup = new();
        // The reference is the fixed prefix followed by the order id, so order 1042 is searched as
        // the prefix plus "1042".
        string reference = FortnoxIntegrationDefaults.ExternalReferencePrefix + record.OrderId;
        List<KeyValuePair<string, string>> filter = new()
        {
            new KeyValuePair<string, string>(FortnoxFilter.ExternalInvoiceReference1, reference)
        };

        // With the Order document type only Fortnox orders are searched; otherwise the invoice
        // branch below runs.
        if (settings.DocumentType == DocumentType.Order)
        {
            // Only page 1 is requested, so at most ListPageSize matches are examined.
            FortnoxResponse<List<FortnoxOrder>> ordersResponse = await _fortnoxHttpClient.ListOrdersAsync(connection,
                filter, 1, FortnoxIntegrationDefaults.ListPageSize);
            if (!ordersResponse.IsSuccess)
                return lookup.Fail<List<FortnoxOrder>>(ordersResponse);

            // Keeps non-cancelled entries whose reference is null or equals the reference after
            // trimming, ignoring case; null references are kept and settled by the detail fetch
            // below.
            string[] orderNumbers = (ordersResponse.Data ?? new List<FortnoxOrder>())
                .Where(item => !item.Cancelled.GetValueOrDefault()
                    && (item.ExternalInvoiceReference1 == null
                        || string.Equals(item.ExternalInvoiceReference1.Trim(), reference, StringComparison.InvariantCultureIgnoreCase)))
                .Select(item => item.DocumentNumber?.Trim())
                .Where(number => !string.IsNullOrWhiteSpace(number))
                .ToArray();
            IList<FortnoxOrderSync> owners = await _orderSyncService.GetByFortnoxOrderNumbersAsync(
                connection.DatabaseNumber, orderNumbers);
            // Numbers already held by a different order's sync record in the same database are
            // skipped, so one Fortnox document is never linked to two orders.
            HashSet<string> owned = owners
                .Where(item => item.OrderId != record.OrderId)
                .Select(item => item.FortnoxOrderNumber)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

            // The first candidate confirmed by its detail wins; a failed detail call aborts the
            // whole lookup rather than trying the next number.
            foreach (string number in orderNumbers.Where(item => !owned.Contains(item)))
            {
                FortnoxResponse<FortnoxOrder> detail = await _fortnoxHttpClient.GetOrderAsync(connection, number);
                if (!detail.IsSuccess)
                    return lookup.Fail<FortnoxOrder>(detail);
                // Cancellation and the reference are rechecked on the full document, since list
                // entries may have lacked the reference.
                if (detail.Data == null || detail.Data.Cancelled.GetValueOrDefault())
                    continue;
                if (!string.Equals(detail.Data.ExternalInvoiceReference1?.Trim(), reference,
                    StringComparison.InvariantCultureIgnoreCase))
                    continue;

                lookup.Order = detail.Data;
                return lookup;
            }

            return lookup;
        }

        FortnoxResponse<List<FortnoxInvoice>> invoicesResponse = await _fortnoxHttpClient.ListInvoicesAsync(connection,
            filter, 1, FortnoxIntegrationDefaults.ListPageSize);
        if (!invoicesResponse.IsSuccess)
            return lookup.Fail<List<FortnoxInvoice>>(invoicesResponse);

        string[] invoiceNumbers = (invoicesResponse.Data ?? new List<FortnoxInvoice>())
            .Where(item => !item.Cancelled.GetValueOrDefault() && !item.Credit.GetValueOrDefault()
                && (item.ExternalInvoiceReference1 == null
                    || string.Equals(item.ExternalInvoiceReference1.Trim(), reference,
                        StringComparison.InvariantCultureIgnoreCase)))
            .Select(item => item.DocumentNumber?.Trim())
            .Where(number => !string.IsNullOrWhiteSpace(number))
            .ToArray();
        // No candidates means nothing to match, so the database lookups are skipped.
        if (!invoiceNumbers.Any())
            return lookup;

        IList<FortnoxOrderSync> invoiceOwners = await _orderSyncService.GetByInvoiceNumbersAsync(
            connection.DatabaseNumber, invoiceNumbers);
        HashSet<string> ownedInvoices = invoiceOwners
            .Where(item => item.OrderId != record.OrderId)
            .Select(item => item.InvoiceNumber)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        // Invoices recorded as credit invoices of refunds are excluded as well, in addition to the
        // Credit flag check.
        IList<FortnoxRefundSync> refundInvoices = await _orderSyncService.GetRefundsByCreditInvoiceNumbersAsync(
            connection.DatabaseNumber, invoiceNumbers);
        HashSet<string> credits = refundInvoices.Select(item => item.CreditInvoiceNumber)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        foreach (string number in invoiceNumbers.Where(item => !ownedInvoices.Contains(item) && !credits.Contains(item)))
        {
            FortnoxResponse<FortnoxInvoice> detail = await _fortnoxHttpClient.GetInvoiceAsync(connection, number);
            if (!detail.IsSuccess)
                return lookup.Fail<FortnoxInvoice>(detail);
            if (detail.Data == null || detail.Data.Credit.GetValueOrDefault()
                || detail.Data.Cancelled.GetValueOrDefault())
                continue;
            if (!string.Equals(detail.Data.ExternalInvoiceReference1?.Trim(), reference,
                StringComparison.InvariantCultureIgnoreCase))
                continue;

            lookup.Invoice = detail.Data;
            return lookup;
        }

        return lookup;
    }

    /// <summary>
    /// Copies Fortnox invoice data onto the sync record without saving it. Blank strings and null
    /// numbers keep the stored values, and strings are trimmed and cut to their column lengths.
    /// </summary>
    protected static void ApplyInvoiceFields(FortnoxOrderSync record, FortnoxInvoice invoice)
    {
        if (!string.IsNullOrWhiteSpace(invoice.DocumentNumber))
            record.InvoiceNumber = CommonHelper.EnsureMaximumLength(invoice.DocumentNumber.Trim(), FortnoxIntegrationDefaults.MaxNumberLength);

        record.InvoiceStatus = GetInvoiceStatus(invoice);
        // TotalToPay is preferred, then Total; if both are null the stored total stays.
        record.InvoiceTotal = invoice.TotalToPay ?? invoice.Total ?? record.InvoiceTotal;
        record.InvoiceBalance = invoice.Balance ?? record.InvoiceBalance;
        record.IsBooked = invoice.Booked ?? record.IsBooked;

        if (!string.IsNullOrWhiteSpace(invoice.OCR))
            record.Ocr = CommonHelper.EnsureMaximumLength(invoice.OCR.Trim(), 50);
        if (!string.IsNullOrWhiteSpace(invoice.Currency))
            record.CurrencyCode = CommonHelper.EnsureMaximumLength(invoice.Currency.Trim(), 10);
        if (!string.IsNullOrWhiteSpace(invoice.CustomerNumber))
            record.CustomerNumber = CommonHelper.EnsureMaximumLength(invoice.CustomerNumber.Trim(), FortnoxIntegrationDefaults.MaxCustomerNumberLength);

        FortnoxPaymentStatus status = ToPaymentStatus(invoice);
        // PaidOnUtc is set only on the transition into Paid, from FinalPayDate or else the current
        // time; later calls on a paid record keep the first timestamp.
        if (status == FortnoxPaymentStatus.Paid && record.PaymentStatus != FortnoxPaymentStatus.Paid)
            record.PaidOnUtc = FortnoxHttpClient.SwedishDateToUtc(invoice.FinalPayDate) ?? DateTime.UtcNow;
        record.PaymentStatus = status;
    }

    /// <summary>
    /// Returns null when bookkeeping is skipped or succeeds, and the logged warning text when
    /// Fortnox rejects it; the record is changed but not saved here.
    /// </summary>
    protected virtual async Task<string> BookkeepInvoiceAsync(FortnoxOrderSync record,
        FortnoxIntegrationSettings settings, FortnoxConnection connection, int orderId)
    {
        // Skipped when settings don't allow bookkeeping, the record is already booked, or there is
        // no invoice number to bookkeep.
        if (!CanBookkeepInvoices(settings) || record.IsBooked || string.IsNullOrWhiteSpace(record.InvoiceNumber))
            return null;

        FortnoxResponse<FortnoxInvoice> response = await _fortnoxHttpClient.BookkeepInvoiceAsync(connection,
            record.InvoiceNumber);
        if (response.IsSuccess)
        {
            record.IsBooked = true;
            // A returned invoice is applied in full, and its Booked value, when present, replaces
            // the true set just above; without data an Unbooked status is moved to Booked by hand.
            if (response.Data != null)
                ApplyInvoiceFields(record, response.Data);
            else if (record.InvoiceStatus == FortnoxInvoiceStatus.Unbooked)
                record.InvoiceStatus = FortnoxInvoiceStatus.Booked;

            await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Bookkeeping,
                FortnoxLogLevel.Success, $"Fortnoxfaktura {record.InvoiceNumber} bokfors automatiskt fran order {orderId}.",
                response.FormatDetails(), orderId);
            return null;
        }

        string warning = $"Fortnoxfaktura {record.InvoiceNumber} kunde inte bokforas automatiskt: {response.Error}";
        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Bookkeeping,
            FortnoxLogLevel.Warning, warning, response.FormatDetails(), orderId);
        return warning;
    }

    /// <summary>
    /// Links a Fortnox invoice to the order's record and returns any bookkeeping warnings; the
    /// record is saved once, after all changes.
    /// </summary>
    protected virtual async Task<IList<string>> LinkInvoiceAsync(FortnoxOrderSync record, Order order,
        FortnoxIntegrationSettings settings, FortnoxConnection connection, FortnoxInvoice invoice)
    {
        List<string> warnings = new();
        // Taken before ApplyInvoiceFields changes the record, so the first-link steps below run
        // only when the record had no invoice beforehand.
        bool hadInvoice = record.HasInvoice();

        ApplyInvoiceFields(record, invoice);
        // A connection database number of 0 or less keeps the one already stored.
        record.DatabaseNumber = connection.DatabaseNumber > 0 ? connection.DatabaseNumber : record.DatabaseNumber;
        string bookkeepWarning = await BookkeepInvoiceAsync(record, settings, connection, record.OrderId);
        if (!string.IsNullOrEmpty(bookkeepWarning))
            warnings.Add(bookkeepWarning);

        if (!hadInvoice)
        {
            // The document step is marked Pending only when order notes or invoice emails are
            // enabled; otherwise it is None.
            record.DocumentStatus = settings.AddInvoiceToOrderNotes || settings.InvoiceEmailMode != InvoiceEmailMode.None
                ? FortnoxDocumentStatus.Pending
                : FortnoxDocumentStatus.None;
            // A payment is queued only when registration is on, the order is paid and payment sync
            // has not yet started, with its attempt counter and schedule reset.
            if (settings.RegisterPayments && order != null && FortnoxInvoiceBuilder.IsPaid(order)
                && record.PaymentSyncStatus == FortnoxPaymentSyncStatus.None)
            {
                record.PaymentSyncStatus = FortnoxPaymentSyncStatus.Pending;
                record.PaymentAttempts = 0;
                record.PaymentNextAttemptOnUtc = null;
            }
        }
        await _orderSyncService.UpdateAsync(record);

        // Refunds are requeued after the save and only on the first link, so they see the record
        // with its invoice.
        if (!hadInvoice)
            await RequeueSkippedRefundsAsync(record.OrderId);

        return warnings;
    }

    /// <summary>
    /// Uploaded is true once an invoice is linked; PostponePass is true only for connection
    /// problems, where no attempt is counted.
    /// </summary>
    protected virtual async Task<(bool Uploaded, bool PostponePass, string Error)> CreateInvoiceFromFortnoxOrderAsync(
        FortnoxOrderSync record, Order order, FortnoxIntegrationSettings settings, FortnoxConnection connection)
    {
        FortnoxResponse<FortnoxInvoice> created = await _fortnoxHttpClient.CreateInvoiceFromOrderAsync(connection,
            record.FortnoxOrderNumber);
        FortnoxInvoice invoice = created.IsSuccess ? created.Data : null;
        string details = created.FormatDetails();

        // A response without a document number is treated like a failure.
        if (invoice == null || string.IsNullOrWhiteSpace(invoice.DocumentNumber))
        {
            if (created.IsConnectionProblem)
            {
                record.LastError = CommonHelper.EnsureMaximumLength(created.Error, 4000);
                // Attempts are not incremented here; the record is only pushed back until the
                // retry time derived from the response.
                record.NextAttemptOnUtc = GetPostponeUntilUtc(created.RetryAtUtc);
                await _orderSyncService.UpdateAsync(record);
                return (false, true, created.Error);
            }

            // The Fortnox order is re-read; a non-blank InvoiceReference other than "0" names an
            // invoice already made from it, which is linked instead.
            FortnoxResponse<FortnoxOrder> orderResponse = await _fortnoxHttpClient.GetOrderAsync(connection,
                record.FortnoxOrderNumber);
            string invoiceNumber = orderResponse.IsSuccess ? orderResponse.Data?.InvoiceReference : null;
            if (!string.IsNullOrWhiteSpace(invoiceNumber) && invoiceNumber != "0")
            {
                FortnoxResponse<FortnoxInvoice> invoiceResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection,
                    invoiceNumber);
                if (invoiceResponse.IsSuccess && invoiceResponse.Data != null)
                    invoice = invoiceResponse.Data;
            }
        }

        if (invoice == null)
        {
            string error = $"Fortnoxfaktura kunde inte skapas for order {record.FortnoxOrderNumber}: {created.Error ?? "okant fel"}";
            // RegisterFailedAttempt counts the attempt and reports whether the record is now
            // abandoned, which adds a sentence to the log.
            bool abandoned = RegisterFailedAttempt(record, settings, error, true);
            await _orderSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Invoice,
                FortnoxLogLevel.Error, $"{error} Forsok {record.Attempts}/{Math.Max(1, settings.MaxUploadAttempts)}." +
                (abandoned ? " Fjarrversionen raknades inte som foral pa konflikt." : string.Empty),
                details, record.OrderId);
            return (false, false, error);
        }

        // Counters are cleared before linking because LinkInvoiceAsync saves the record.
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;
        IList<string> postWarnings = await LinkInvoiceAsync(record, order, settings, connection, invoice);
        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Invoice,
            postWarnings.Any() ? FortnoxLogLevel.Warning : FortnoxLogLevel.Success,
            $"Fortnoxfaktura {record.InvoiceNumber} skapad fran ordern {record.FortnoxOrderNumber} for order {GetOrderNumber(order, record)}." +
            (postWarnings.Any() ? $" {string.Join(" ", postWarnings)}" : string.Empty), details, record.OrderId);
        await AddOrderNoteAsync(record.OrderId,
            $"Fortnoxfaktura {record.InvoiceNumber} skapad fran ordern {record.FortnoxOrderNumber}.", false, 0);
        return (true, false, null);
    }
    #endregion
}
