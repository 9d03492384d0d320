/*
 * Polls Fortnox for invoices, and optionally orders, modified since a checkpoint kept per Fortnox
 * database. It copies their status onto the matching order sync and refund records. Each run reads
 * a bounded number of invoice pages. An unfinished run saves "timestamp|page" so the next run
 * resumes there, and a finished run saves its own start time as the new checkpoint. The order
 * sweep runs only after every invoice page has been read, and it links invoices to records that
 * hold only an order, or marks those records cancelled. The file also holds the helper types
 * DocumentLookup and CustomerOutcome, which carry a Fortnox failure, and a manual refresh of one
 * order's status.
 */
using System.Collections.Concurrent;
using System.Globalization;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _storeLocks = new();

    protected virtual async Task<string> CheckDocumentStatusAsync(FortnoxConnection connection, FortnoxIntegrationSettings settings, FortnoxRunResult runResult)
    {
        // The checkpoint key includes the database number, so each Fortnox database keeps its own
        // progress.
        var stateName = FortnoxStateNames.LastStatusCheckPrefix + connection.DatabaseNumber.ToString(CultureInfo.InvariantCulture);
        // An empty state gives "" as the first part, which fails to parse and falls back to the
        // initial look-back window.
        var state = await _stateService.GetValueAsync<string>(stateName, 0) ?? string.Empty;
        var startedUtc = DateTime.UtcNow;
        var parts = state.Split('|');
        var startPage = 1;
        DateTime fromUtc;

        // Two parts with a valid timestamp and a page of at least 1 mean an unfinished run, which
        // is resumed from the same time filter at the saved page.
        if (parts.Length == 2 && TryParseState(parts[0], out var resumeFromUtc) && int.TryParse(parts[1], out var resumePage) && resumePage >= 1)
        {
            fromUtc = resumeFromUtc;
            startPage = resumePage;
        }
        else
        {
            // A plain checkpoint is moved back by the overlap so that changes near the previous
            // run's start are seen again.
            fromUtc = TryParseState(parts[0], out var checkpointUtc)
                ? checkpointUtc.Subtract(FortnoxIntegrationDefaults.StatusCheckOverlap)
                : startedUtc.AddDays(-FortnoxIntegrationDefaults.StatusCheckInitialDays);
        }

        // Sorting ascending by last modified keeps the page order stable between runs that resume
        // by page number.
        var filters = new List<KeyValuePair<string, string>>
        {
            new("lastmodified", FortnoxHttpClient.FormatLastModified(fromUtc)),
            new("sortby", "lastmodified"),
            new("sortorder", "ascending")
        };

        // Settings are cached per store for this run, so each store's settings load at most once.
        var settingsByStore = new Dictionary<int, FortnoxIntegrationSettings>();
        var complete = false;
        var nextPage = startPage;
        var page = startPage;

        // The run is limited to a fixed number of pages counted from the start page.
        while (page < startPage + FortnoxIntegrationDefaults.StatusCheckMaxPages)
        {
            nextPage = page + 1;
            var response = await _fortnoxHttpClient.ListInvoicesAsync(connection, filters, page, FortnoxIntegrationDefaults.ListPageSize);

            if (!response.IsSuccess)
            {
                // A connection problem is returned to the caller without saving state, so the same
                // window is retried later.
                if (response.IsConnectionProblem)
                    return response.Error;

                await _logService.LogAsync(settings, connection.StoreId, FortnoxLogType.PaymentStatus, FortnoxLogLevel.Error, "Error fetching Fortnox invoice updates. " + response.Error, response.FormatDetails());
                // Other errors are logged and also leave the checkpoint unchanged.
                return null;
            }

            var items = response.Data ?? new List<FortnoxInvoice>();
            var numbers = items.Select(item => item.DocumentNumber?.Trim())
                .Where(number => !string.IsNullOrWhiteSpace(number)).Distinct().ToArray();

            if (numbers.Any())
            {
                // When Fortnox lists the same number more than once, the last entry wins.
                var byNumber = items.Where(item => !string.IsNullOrWhiteSpace(item.DocumentNumber))
                    .GroupBy(item => item.DocumentNumber.Trim()).ToDictionary(group => group.Key, group => group.Last());
                var records = await _orderSyncService.GetByInvoiceNumbersAsync(connection.DatabaseNumber, numbers);

                foreach (var record in records)
                {
                    // Records are matched on their invoice number, and a record whose number is
                    // not on this page is skipped.
                    if (!byNumber.TryGetValue(record.InvoiceNumber, out var invoice))
                        continue;

                    if (!settingsByStore.TryGetValue(record.StoreId, out var recordSettings))
                        settingsByStore[record.StoreId] = recordSettings = await _stateService.LoadSettingsAsync(record.StoreId);

                    // Only a transition to paid is counted in the run result.
                    var markedPaid = (await ApplyInvoiceStatusAsync(record, invoice, recordSettings, connection)).MarkedPaid;

                    if (markedPaid)
                        runResult.OrdersMarkedPaid++;
                }

                var refunds = await _orderSyncService.GetRefundsByCreditInvoiceNumbersAsync(connection.DatabaseNumber, numbers);

                foreach (var refund in refunds)
                {
                    if (!byNumber.TryGetValue(refund.CreditInvoiceNumber, out var invoice))
                        continue;

                    var status = GetInvoiceStatus(invoice);
                    // When Fortnox leaves Booked empty, the stored flag is kept.
                    var booked = invoice.Booked ?? refund.IsBooked;

                    // The refund is written only when its status or booked flag actually changed.
                    if (!string.Equals(refund.CreditInvoiceStatus, status, StringComparison.InvariantCultureIgnoreCase) || refund.IsBooked != booked)
                    {
                        refund.CreditInvoiceStatus = status;
                        refund.IsBooked = booked;
                        await _orderSyncService.UpdateRefundAsync(refund);
                    }
                }
            }

            var totalPages = response.Meta?.TotalPages ?? 1;

            // Either the last page or a page shorter than the page size ends the listing as
            // complete.
            if (page >= totalPages || items.Count < FortnoxIntegrationDefaults.ListPageSize)
            {
                complete = true;
                break;
            }
            page++;
        }

        // The order sweep needs a finished invoice pass and the Order document type. It reads only
        // the first page of modified orders.
        if (complete && settings.DocumentType == DocumentType.Order)
        {
            var orderFilters = new List<KeyValuePair<string, string>> { new("lastmodified", FortnoxHttpClient.FormatLastModified(fromUtc)) };
            var orderResponse = await _fortnoxHttpClient.ListOrdersAsync(connection, orderFilters, 1, FortnoxIntegrationDefaults.ListPageSize);

            if (orderResponse.IsSuccess)
            {
                var fortnoxOrders = (orderResponse.Data ?? new List<FortnoxOrder>()).Where(item => !string.IsNullOrWhiteSpace(item.DocumentNumber))
                    .GroupBy(item => item.DocumentNumber.Trim()).ToDictionary(group => group.Key, group => group.Last());
                var records = await _orderSyncService.GetByFortnoxOrderNumbersAsync(connection.DatabaseNumber, fortnoxOrders.Keys.ToArray());

                // Only records that still lack an invoice and whose Fortnox order appears in the
                // list are handled.
                foreach (var record in records.Where(item => !item.HasInvoice() && fortnoxOrders.TryGetValue(item.FortnoxOrderNumber, out _)))
                {
                    if (!settingsByStore.TryGetValue(record.StoreId, out var recordSettings))
                        settingsByStore[record.StoreId] = recordSettings = await _stateService.LoadSettingsAsync(record.StoreId);

                    var fortnoxOrder = fortnoxOrders[record.FortnoxOrderNumber];

                    // An invoice reference other than empty or "0" means Fortnox invoiced the
                    // order, so the invoice is linked to the record.
                    if (!string.IsNullOrWhiteSpace(fortnoxOrder.InvoiceReference) && fortnoxOrder.InvoiceReference != "0")
                    {
                        var invoiceResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, fortnoxOrder.InvoiceReference);
                        if (invoiceResponse.IsSuccess && invoiceResponse.Data != null)
                        {
                            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
                            await LinkInvoiceAsync(record, order, recordSettings, connection, invoiceResponse.Data);
                            await _logService.LogAsync(recordSettings, record.StoreId, FortnoxLogType.PaymentStatus, FortnoxLogLevel.Success, $"Fortnox kopplade fakturan {record.InvoiceNumber} till order med nr {record.FortnoxOrderNumber} och order id {record.OrderId}", null, record.OrderId);
                        }
                    }
                    else if (fortnoxOrder.Cancelled == true && record.InvoiceStatus != FortnoxInvoiceStatus.Cancelled)
                    {
                        record.InvoiceStatus = FortnoxInvoiceStatus.Cancelled;
                        record.PaymentStatus = FortnoxPaymentStatus.Voided;
                        await _orderSyncService.UpdateAsync(record);
                        await _logService.LogAsync(recordSettings, record.StoreId, FortnoxLogType.PaymentStatus, FortnoxLogLevel.Warning, $"Fortnox har makulerat ordern med nr {record.FortnoxOrderNumber} och order id {record.OrderId}", null, record.OrderId);
                    }
                }
            }
            else
            {
                // As with invoices, a connection problem is returned without saving state.
                if (orderResponse.IsConnectionProblem)
                    return orderResponse.Error;

                await _logService.LogAsync(settings, connection.StoreId, FortnoxLogType.PaymentStatus, FortnoxLogLevel.Error, "Error fetching Fortnox order updates. " + orderResponse.Error, orderResponse.FormatDetails());
                return null;
            }
        }

        // A complete run stores its start time. Otherwise the last page read is stored, and the
        // next run reads it again. Example: with a three-page limit from page 1, pages 1–3 are
        // read, nextPage ends at 4, and 3 is saved.
        await _stateService.SetValueAsync(stateName, complete ? startedUtc.ToString(FortnoxIntegrationDefaults.TimestampFormat, CultureInfo.InvariantCulture) : $"{fromUtc.ToString(FortnoxIntegrationDefaults.TimestampFormat, CultureInfo.InvariantCulture)}|{Math.Max(1, nextPage - 1)}", 0);
        return null;
    }

    internal static bool TryParseState(string value, out DateTime date)
    {
        // The state must match the timestamp format exactly and is read as UTC.
        return DateTime.TryParseExact(value, FortnoxIntegrationDefaults.TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date);
    }

    /// <summary>
    /// The result of looking up a Fortnox document. Either an invoice or an order counts as found.
    /// </summary>
    protected class DocumentLookup
    {
        public bool Found => Invoice != null || Order != null;
        public FortnoxInvoice Invoice { get; set; }
        public FortnoxOrder Order { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }

        /// <summary>
        /// Copies the failed response's error, details and retry time. It marks the run to stop on
        /// connection problems and returns itself so that it can be returned in one statement.
        /// </summary>
        public DocumentLookup Fail<TResult>(FortnoxResponse<TResult> response)
        {
            Error = response.Error;
            Details = response.FormatDetails();
            StopRun = response.IsConnectionProblem;
            RetryAtUtc = response.RetryAtUtc;
            return this;
        }
    }

    /// <summary>
    /// The result of resolving a Fortnox customer. Retryable starts as true.
    /// </summary>
    protected class CustomerOutcome
    {
        public bool Retryable { get; set; } = true;
        public string CustomerNumber { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }
        public CacheKey CacheKey { get; set; }

        /// <summary>
        /// Works like DocumentLookup.Fail, but an explicit error text replaces the response's
        /// error.
        /// </summary>
        public CustomerOutcome Fail<TResult>(FortnoxResponse<TResult> response, string error = null)
        {
            Error = error ?? response.Error;
            Details = response.FormatDetails();
            StopRun = response.IsConnectionProblem;
            RetryAtUtc = response.RetryAtUtc;
            return this;
        }
    }

    /// <summary>
    /// Refreshes one order on demand and returns the record with null on success, or with an error
    /// message.
    /// </summary>
    public virtual async Task<(FortnoxOrderSync, string)> RefreshStatusManuallyAsync(int orderId)
    {
        var record = await _orderSyncService.GetByOrderIdAsync(orderId);
        if (record == null || !record.HasDocument())
            return (record, "Ordern har ingen lagrad Fortnox-faktura eller -order.");

        var settings = await _stateService.LoadSettingsAsync(record.StoreId);
        if (!IsConnected(settings))
            return (record, "Fortnox är inte anslutet eller vald lagarkitektur saknar ersättningsnummer.");

        var connection = await CreateConnectionAsync(settings, record.StoreId);

        // A record holding only an order is checked through that order, and a linked invoice is
        // fetched when one exists.
        if (!record.HasInvoice())
        {
            var orderResponse = await _fortnoxHttpClient.GetOrderAsync(connection, record.FortnoxOrderNumber);
            if (!orderResponse.IsSuccess || orderResponse.Data == null)
                return (record, orderResponse.Error ?? "Kunde inte hämta ordern i Fortnox.");

            var fortnoxOrder = orderResponse.Data;

            if (string.IsNullOrWhiteSpace(fortnoxOrder.InvoiceReference) || fortnoxOrder.InvoiceReference == "0")
            {
                // If the order has no invoice, the record is set to cancelled or pending.
                record.InvoiceStatus = fortnoxOrder.Cancelled == true ? FortnoxInvoiceStatus.Cancelled : FortnoxInvoiceStatus.Pending;
                // A missing total from Fortnox keeps the stored total.
                record.InvoiceTotal = fortnoxOrder.Total ?? record.InvoiceTotal;
                await _orderSyncService.UpdateAsync(record);
                return (record, null);
            }

            var linkedResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, fortnoxOrder.InvoiceReference);
            if (!linkedResponse.IsSuccess || linkedResponse.Data == null)
                return (record, linkedResponse.Error ?? "Kunde inte hämta fakturan i Fortnox.");

            var linkedOrder = await _orderService.GetOrderByIdAsync(record.OrderId);
            await LinkInvoiceAsync(record, linkedOrder, settings, connection, linkedResponse.Data);
            return (record, null);
        }

        // For a record with an invoice, the invoice is fetched and its status applied as in the
        // scheduled check.
        var fetched = await _fortnoxHttpClient.GetInvoiceAsync(connection, record.InvoiceNumber);
        if (!fetched.IsSuccess || fetched.Data == null)
            return (record, fetched.Error ?? "Kunde inte hämta fakturan i Fortnox.");

        await ApplyInvoiceStatusAsync(record, fetched.Data, settings, connection);
        return (record, null);
    }
}
