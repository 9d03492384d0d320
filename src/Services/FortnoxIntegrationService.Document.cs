/*
 * Sends an order's invoice after Fortnox sync and serves Fortnox PDFs on demand. SendDocumentAsync
 * fetches the invoice PDF when it is needed, attaches it to the order as a downloadable note, and
 * emails it through the nopCommerce queue or through Fortnox. It records each step on the
 * FortnoxOrderSync record and saves the record after each change of state. The public PDF getters
 * check the stored sync record and the connection before downloading, and credit invoice PDFs are
 * cached on disk. Static helpers compute retry times and map Fortnox invoice fields to status
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    /// <summary>
    /// Fortnox integration service
    /// </summary>
    public partial class FortnoxIntegrationService : IFortnoxIntegrationService
    {
        #region Order events

        /// <summary>
        /// Sends the invoice of an order: attaches it to the order notes and/or emails it
        /// </summary>
        protected virtual async Task<(bool Success, bool Retryable, string Error)> SendDocumentAsync(FortnoxOrderSync record,
            Order order, FortnoxIntegrationSettings settings, FortnoxConnection connection, bool manual)
        {
            // The caller may pass the order or null; when null it is loaded by the record's
            // OrderId.
            if (order == null)
                order = await _orderService.GetOrderByIdAsync(record.OrderId);

            if (order == null || order.Deleted)
            {
                // A missing or deleted order marks the document Skipped and returns non-retryable,
                // so it is not tried again.
                record.DocumentStatus = FortnoxDocumentStatus.Skipped;
                await _orderSyncService.UpdateAsync(record);

                return (false, false, "Order not found");
            }
                
            //Manually, the mail is sent by nopCommerce when no email mode is set
            var emailMode = settings.InvoiceEmailMode;
            // A manual send with no email mode still emails, using the nopCommerce path.
            if (manual && emailMode == InvoiceEmailMode.None)
                emailMode = InvoiceEmailMode.NopCommerce;

            // A non-zero OrderNoteId means the invoice is already attached, so a repeated run does
            // not add a second note.
            var addNote = settings.AddInvoiceToOrderNotes && record.OrderNoteId == 0;

            // With nothing to attach or send, the status becomes None and the call reports no
            // success and no error.
            if (emailMode == InvoiceEmailMode.None && !addNote)
            {
                record.DocumentStatus = FortnoxDocumentStatus.None;
                await _orderSyncService.UpdateAsync(record);

                return (false, false, null);
            }

            var messages = new List<string>();
            var details = new List<string>();
            // Starts empty, so the Fortnox email path, which never downloads the PDF, can run with
            // nothing loaded.
            var pdf = (Content: (byte[])null, FilePath: (string)null, FileName: (string)null, Error: (string)null, ConnectionProblem: false, RetryAtUtc: (DateTime?)null);

            //Both the order note and the nopCommerce mail need the invoice PDF
            if (addNote || emailMode == InvoiceEmailMode.NopCommerce)
            {
                pdf = await GetInvoicePdfAsync(record, connection);

                if (pdf.Content == null)
                {
                    //Not available yet: try again later
                    if (pdf.ConnectionProblem)
                    {
                        // On a connection problem the status is left as it is and only the next
                        // attempt time is moved. The caller gets Retryable true instead of a
                        // failure.
                        record.NextAttemptOnUtc = GetPostponeUntilUtc(pdf.RetryAtUtc);
                        await _orderSyncService.UpdateAsync(record);

                        return (false, true, pdf.Error);
                    }

                    // Any other download error fails the document, passing true for the same flag
                    // that later receives emailRetryable, while the caller is told not to retry.
                    await FailDocumentAsync(record, order, settings, "Could not download the Fortnox document: " + pdf.Error, null, true);

                    return (false, false, pdf.Error);
                }
            }

            if (addNote)
            {
                // The PDF bytes are stored in the download record itself, not behind a URL. The
                // extension is fixed to ".pdf" and the file name is kept without its extension.
                var download = new Download
                {
                    DownloadGuid = Guid.NewGuid(),
                    UseDownloadUrl = false,
                    DownloadUrl = string.Empty,
                    DownloadBinary = pdf.Content,
                    ContentType = FortnoxPdf.GetContentType(pdf.FileName),
                    Filename = System.IO.Path.GetFileNameWithoutExtension(pdf.FileName),
                    Extension = ".pdf",
                    IsNew = true
                };
                // Inserting first assigns download.Id, which the order note below links to.
                await _downloadService.InsertDownloadAsync(download);

                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
                // A null language or culture counts as not Swedish, so the note text falls back to
                // English.
                var isSwedish = language?.LanguageCulture?.StartsWith(FortnoxIntegrationDefaults.SwedishCode, StringComparison.InvariantCultureIgnoreCase) == true;

                // The note id is saved at once, so if the email below fails, a retry will not
                // attach the invoice again.
                record.OrderNoteId = await AddOrderNoteAsync(order.Id,
                    FortnoxDocumentTexts.Format(isSwedish ? FortnoxIntegrationDefaults.SwedishCode : FortnoxIntegrationDefaults.EnglishCode, FortnoxDocumentTexts.InvoiceNote, order.CustomOrderNumber),
                    true, download.Id);

                await _orderSyncService.UpdateAsync(record);

                messages.Add("invoice attached to order");
            }

            //The invoice mail, queued by nopCommerce or sent by Fortnox
            string emailError = null;
            var emailRetryable = false;

            if (emailMode == InvoiceEmailMode.NopCommerce)
            {
                (string Error, bool Retryable) emailResult = await SendInvoiceEmailAsync(order, connection, record, pdf.FilePath, pdf.FileName);
                emailError = emailResult.Error;
                emailRetryable = emailResult.Retryable;

                if (string.IsNullOrEmpty(emailError))
                    messages.Add("invoice mail queued");
            }
            else if (emailMode == InvoiceEmailMode.Fortnox)
            {
                var response = await _fortnoxHttpClient.EmailInvoiceAsync(connection, record.InvoiceNumber);
                details.Add(response.FormatDetails());

                if (response.IsSuccess)
                {
                    messages.Add("invoice emailed via Fortnox");
                }
                else
                {
                    // A connection problem returns before the success log and note. If a note was
                    // attached, Success is still true, and DocumentSentOnUtc stays unset.
                    if (response.IsConnectionProblem)
                    {
                        record.NextAttemptOnUtc = GetPostponeUntilUtc(response.RetryAtUtc);
                        await _orderSyncService.UpdateAsync(record);

                        return (messages.Any(), true, response.Error);
                    }

                    // Other Fortnox errors are passed to FailDocumentAsync as retryable, but the
                    // caller gets Retryable false at the return below.
                    emailError = "Could not email the invoice from Fortnox: " + response.Error;
                    emailRetryable = true;
                }
            }

            // Runs when at least one action succeeded, even if the email then failed.
            if (messages.Any())
            {
                record.DocumentSentOnUtc = DateTime.UtcNow;

                await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Document, FortnoxLogLevel.Success,
                    $"Invoice {record.InvoiceNumber} related to order {order.CustomOrderNumber}: {string.Join(", ", messages)}.",
                    details.Any() ? string.Join(Environment.NewLine + Environment.NewLine, details) : null, order.Id);

                await AddOrderNoteAsync(order.Id, $"Invoice {record.InvoiceNumber}: {string.Join(", ", messages)}.");

                // Skipped in Fortnox email mode. A failure here is only logged as a warning and
                // does not fail the document. On success the returned invoice data is copied onto
                // the record.
                if (settings.MarkInvoiceSentInFortnox && emailMode != InvoiceEmailMode.Fortnox)
                {
                    var markSent = await _fortnoxHttpClient.SetInvoiceSentAsync(connection, record.InvoiceNumber);

                    if (!markSent.IsSuccess)
                        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Document, FortnoxLogLevel.Warning, $"Could not mark invoice {record.InvoiceNumber} as sent in Fortnox: {markSent.Error}", markSent.FormatDetails(), order.Id);
                    else if (markSent.Data != null)
                        ApplyInvoiceFields(record, markSent.Data);
                }
            }

            // A partial success still goes through FailDocumentAsync. For example, the note may be
            // attached while the mail fails.
            if (!string.IsNullOrEmpty(emailError))
            {
                await FailDocumentAsync(record, order, settings, "Could not send the invoice: " + emailError,
                    details.Any() ? string.Join(Environment.NewLine, details) : null, emailRetryable);

                return (messages.Any(), false, emailError);
            }

            // Full success clears the retry state, so the record is not picked up again.
            record.DocumentStatus = FortnoxDocumentStatus.Sent;
            record.Attempts = 0;
            record.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);

            return (messages.Any(), false, null);
        }

        /// <summary>
        /// Gets the PDF of the Fortnox document of an order
        /// </summary>
        public virtual async Task<(byte[], string, string)> GetInvoicePdfAsync(int orderId)
        {
            var record = await _orderSyncService.GetByOrderIdAsync(orderId);

            // The property pattern matches null, so a missing record and a record without a
            // document give the same error.
            if (record is not { } || !record.HasDocument())
                return (null, null, "This order has no document in Fortnox yet");

            // Settings are loaded for the record's own store, not the current one.
            var settings = await _stateService.LoadSettingsAsync(record.StoreId);

            if (!IsConnected(settings))
                return (null, null, "The connection to Fortnox is not configured");

            var connection = await CreateConnectionAsync(settings, record.StoreId);

            //An invoice has its own PDF; otherwise the order document is downloaded
            if (record.HasInvoice())
            {
                var result = await GetInvoicePdfAsync(record, connection);
                return (result.Content, result.FileName, result.Error);
            }

            var (response, content) = await _fortnoxHttpClient.DownloadOrderPdfAsync(connection, record.FortnoxOrderNumber);

            // A successful response with empty content counts as a failure. When the response has
            // no error text, a fixed message is used.
            if (!response.IsSuccess || content == null || content.Length == 0)
                return (null, null, response.Error ?? "The document is empty");

            return (content, GetPdfFileName("Fortnox document", record.FortnoxOrderNumber, record.OrderId), null);
        }

        /// <summary>
        /// Gets the PDF of the credit invoice of a refund
        /// </summary>
        public virtual async Task<(byte[], string, string)> GetCreditInvoicePdfAsync(int refundId)
        {
            var refund = await _orderSyncService.GetRefundByIdAsync(refundId);

            if (refund == null || string.IsNullOrWhiteSpace(refund.CreditInvoiceNumber))
                return (null, null, "There is no credit invoice in Fortnox for this refund");

            var settings = await _stateService.LoadSettingsAsync(refund.StoreId);

            if (!IsConnected(settings))
                return (null, null, "The connection to Fortnox is not configured");

            var fileName = GetPdfFileName("Fortnox credit invoice", refund.CreditInvoiceNumber, refund.OrderId);
            // The cache path is built from the refund's database number, credit invoice number and
            // file name.
            var path = GetPdfPath(refund.DatabaseNumber, refund.CreditInvoiceNumber, fileName);

            //Reuse a stored copy instead of calling Fortnox again
            if (_fileProvider.FileExists(path))
            {
                return (await _fileProvider.ReadAllBytesAsync(path), fileName, null);
            }

            var creditConnection = await CreateConnectionAsync(settings, refund.StoreId);
            var (response, content) = await _fortnoxHttpClient.DownloadInvoicePdfAsync(creditConnection, refund.CreditInvoiceNumber);

            if (!response.IsSuccess || content == null || content.Length == 0)
                return (null, null, response.Error ?? "The document is empty");

            // The file is written only after a successful, non-empty download, so later calls are
            // served from disk.
            await _fileProvider.WriteAllBytesAsync(path, content);

            return (content, fileName, null);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Gets the order number to show nopCommerce users
        /// </summary>
        protected static string GetOrderNumber(Order order, FortnoxOrderSync record)
        {
            // With no order this gives, for example, "#42" for OrderId 42. With no record either,
            // only "#" remains.
            return order?.CustomOrderNumber ?? $"#{record?.OrderId}";
        }

        /// <summary>
        /// Gets the earliest UTC time to try again at
        /// </summary>
        protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
        {
            // A retry time in the future is padded by one minute. For example, if Fortnox asks for
            // retry in 5 minutes, the next attempt is 6 minutes from now. A past or missing time
            // postpones by 30 minutes.
            return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
                ? retryAtUtc.Value.AddMinutes(1)
                : DateTime.UtcNow.AddMinutes(30);
        }

        /// <summary>
        /// Gets whether the order has been shipped or delivered
        /// </summary>
        protected static bool IsShipped(Order order)
        {
            // Any other shipping status counts as not shipped.
            return order.ShippingStatus == ShippingStatus.Delivered || order.ShippingStatus == ShippingStatus.Shipped;
        }

        /// <summary>
        /// Gets whether invoices are bookkept: bookkeeping is on and an accounting method is set
        /// </summary>
        protected static bool CanBookkeepInvoices(FortnoxIntegrationSettings settings)
        {
            // "None" is matched case-insensitively. A null AccountingMethod does not equal "None",
            // so with BookkeepInvoices on, this returns true.
            return settings.BookkeepInvoices && !string.Equals(settings.AccountingMethod, "None", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Gets the status of an invoice in Fortnox
        /// </summary>
        public static string GetInvoiceStatus(FortnoxInvoice invoice)
        {
            // The checks run in priority order: cancelled over credit, credit over paid, paid over
            // credited, and booked or unbooked last.
            if (invoice == null)
                return null;

            if (invoice.Cancelled == true)
                return FortnoxInvoiceStatus.Cancelled;

            if (invoice.Credit == true)
                return "Credit";

            // Paid needs a zero balance, a final pay date and a non-zero amount. TotalToPay is
            // used first, then Total. For example, balance 0 with a pay date but Total 0 is not
            // Paid and falls through to the later checks.
            if (invoice.Balance == 0 && !string.IsNullOrWhiteSpace(invoice.FinalPayDate) && (invoice.TotalToPay ?? invoice.Total ?? decimal.Zero) != decimal.Zero)
                return "Paid";

            // A reference of "0" is treated the same as having no credit invoice.
            if (!string.IsNullOrWhiteSpace(invoice.CreditInvoiceReference) && invoice.CreditInvoiceReference != "0")
                return "Credited";

            return invoice.Booked == true ? FortnoxInvoiceStatus.Booked : FortnoxInvoiceStatus.Unbooked;
        }

        /// <summary>
        /// Gets the payment state in Fortnox: nothing is settled until the balance is zero
        /// </summary>
        public static FortnoxPaymentStatus ToPaymentStatus(FortnoxInvoice invoice)
        {
            if (invoice == null)
                return FortnoxPaymentStatus.None;

            if (invoice.Cancelled == true)
                return FortnoxPaymentStatus.Voided;

            // Unlike GetInvoiceStatus, there is no non-zero amount check and credit invoices are
            // not singled out. So a zero-total invoice with balance 0 and a pay date counts as
            // Paid here.
            return invoice.Balance == 0 && !string.IsNullOrWhiteSpace(invoice.FinalPayDate)
                ? FortnoxPaymentStatus.Paid
                : FortnoxPaymentStatus.Open;
        }

        #endregion
    }
}
