/*
 * Handles a refund's credit invoice in Fortnox after it has been created. It first edits the
 * credit invoice with remarks, a refund reference and, for a partial amount, credit rows. If that
 * edit fails for a partial refund, the credit invoice is cancelled and a new standalone credit
 * invoice is created in its place. Every API response is added to the caller's details list, and
 * the tuple tells the caller which credit number applies, what to note, and whether to retry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public partial class FortnoxIntegrationService : IFortnoxIntegrationService
    {
        /// <summary>
        /// CreditNumber is the number that stays linked to the refund: the edited one, the
        /// replacement, or null when the replacement could not be created. ConnectionProblem and
        /// RetryAt let the caller schedule a retry.
        /// </summary>
        private async Task<(string CreditNumber, IList<string> InfoEntries, string ErrorMessage, bool ConnectionProblem, DateTime? RetryAt)> TryCreateIndependentCreditInvoiceAsync(
            FortnoxIntegrationSettings settings,
            FortnoxConnection connection,
            string creditNumber,
            FortnoxInvoice invoice,
            FortnoxRefundSync refund,
            decimal? partialAmount,
            FortnoxOrderSync record,
            Order order,
            int sequence,
            List<string> details)
        {
            var infoEntries = new List<string>();
            // Any language other than English, compared without case, falls back to Swedish for
            // the remark texts.
            var isEnglishDocument = string.Equals(
                invoice.Language,
                FortnoxIntegrationDefaults.EnglishCode,
                StringComparison.InvariantCultureIgnoreCase);
            var language = isEnglishDocument
                ? FortnoxIntegrationDefaults.EnglishCode
                : FortnoxIntegrationDefaults.SwedishCode;
            // A void with no partial amount uses the cancellation remarks; every other refund uses
            // the credit remarks.
            var remarksKey = refund.RefundType == FortnoxRefundType.Void && !partialAmount.HasValue
                ? FortnoxDocumentTexts.CancellationRemarks
                : FortnoxDocumentTexts.CreditRemarks;
            var originalInvoiceReference = record.InvoiceNumber;
            // Falls back to the numeric order id when the order is null.
            var originalOrderReference = order?.CustomOrderNumber ?? refund.OrderId.ToString();
            var creditRemarks = FortnoxDocumentTexts.Format(
                language,
                remarksKey,
                originalInvoiceReference,
                originalOrderReference);

            // Later credits for the same order get their sequence number appended, for example "
            // 2", before the text is cut to MaxRemarksLength.
            if (sequence > 1)
                creditRemarks += $" {sequence}";

            var creditInvoice = new FortnoxInvoice
            {
                Remarks = FortnoxInvoiceBuilder.Cut(creditRemarks, FortnoxIntegrationDefaults.MaxRemarksLength),
                ExternalInvoiceReference1 = FortnoxInvoiceBuilder.Cut(GetRefundReference(refund), FortnoxIntegrationDefaults.MaxExternalReferenceLength)
            };

            // A blank unit setting uses the default unit, cut to MaxUnitLength.
            var unitCode = FortnoxInvoiceBuilder.Cut(
                string.IsNullOrWhiteSpace(settings.UnitCode) ? FortnoxIntegrationDefaults.DefaultUnit : settings.UnitCode,
                FortnoxIntegrationDefaults.MaxUnitLength);

            // Only partial refunds replace the rows and copy VATIncluded; a full credit keeps the
            // rows Fortnox created.
            if (partialAmount.HasValue)
            {
                creditInvoice.VATIncluded = invoice.VATIncluded;
                creditInvoice.InvoiceRows = _invoiceBuilder.BuildCreditRows(invoice, partialAmount.Value, unitCode);
            }

            var creditResponse = await _fortnoxHttpClient.UpdateInvoiceAsync(
                connection,
                creditNumber,
                creditInvoice);
            details.Add(creditResponse.FormatDetails());

            // A successful edit keeps the existing credit number and adds no info entries.
            if (creditResponse.IsSuccess)
                return (CreditNumber: creditNumber, InfoEntries: infoEntries, ErrorMessage: null, ConnectionProblem: false, RetryAt: null);

            // On a connection problem nothing is cancelled, so a retry can edit the same credit
            // invoice again.
            if (creditResponse.IsConnectionProblem)
            {
                return (
                    CreditNumber: creditNumber,
                    InfoEntries: infoEntries,
                    ErrorMessage: creditResponse.Error,
                    ConnectionProblem: true,
                    RetryAt: creditResponse.RetryAtUtc);
            }

            // For a full credit, a failed edit only adds an info entry, and the credit invoice
            // stays valid as created.
            if (!partialAmount.HasValue)
            {
                infoEntries.Add("Kreditera: Kunde inte redigera kopplad kreditfaktura " + creditNumber + ": " + creditResponse.Error);
                return (CreditNumber: creditNumber, InfoEntries: infoEntries, ErrorMessage: null, ConnectionProblem: false, RetryAt: null);
            }

            // A partial credit with the wrong amount must not remain, so it is cancelled before a
            // replacement is made.
            var cancelResponse = await _fortnoxHttpClient.CancelInvoiceAsync(connection, creditNumber);
            details.Add(cancelResponse.FormatDetails());

            // If cancelling fails, the credit invoice stays linked and the error asks for a manual
            // check of the amount.
            if (!cancelResponse.IsSuccess)
            {
                return (
                    CreditNumber: creditNumber,
                    InfoEntries: infoEntries,
                    ErrorMessage: $"Fortnox avbokningen av annullerad kreditfaktura-lokalisering {creditNumber}"
                        + $" för partiell/manuell kompensation efter misslyckad redigering {creditResponse.Error}"
                        + $" avbokningen misslyckades med {cancelResponse.Error}."
                        + $" Kontrollera kreditfaktura {creditNumber} i Fortnox och kreditera {partialAmount:0.00} manuellt.",
                    ConnectionProblem: cancelResponse.IsConnectionProblem,
                    RetryAt: cancelResponse.RetryAtUtc);
            }

            // The cancelled number is cleared and saved before the replacement is created, so the
            // refund never points at a cancelled invoice, even if creation fails below.
            refund.CreditInvoiceNumber = null;
            await _orderSyncService.UpdateRefundAsync(refund);

            // The replacement copies the customer and header fields, is dated today in Swedish
            // time, refers back to the original invoice through CreditInvoiceReference, and reuses
            // the edited remarks, reference and partial credit rows.
            var independentInvoice = new FortnoxInvoice
            {
                CustomerNumber = invoice.CustomerNumber,
                CustomerName = invoice.CustomerName,
                Address1 = invoice.Address1,
                Address2 = invoice.Address2,
                ZipCode = invoice.ZipCode,
                City = invoice.City,
                InvoiceDate = FortnoxHttpClient.FormatDate(FortnoxHttpClient.GetSwedishToday()),
                InvoiceType = FortnoxIntegrationDefaults.FortnoxInvoiceTypeStandard,
                Language = invoice.Language,
                Currency = invoice.Currency,
                VATIncluded = invoice.VATIncluded,
                YourOrderNumber = invoice.YourOrderNumber,
                YourReference = invoice.YourReference,
                OurReference = invoice.OurReference,
                PrintTemplate = invoice.PrintTemplate,
                CreditInvoiceReference = record.InvoiceNumber,
                Remarks = creditInvoice.Remarks,
                ExternalInvoiceReference1 = creditInvoice.ExternalInvoiceReference1,
                ExternalInvoiceReference2 = invoice.ExternalInvoiceReference2,
                InvoiceRows = creditInvoice.InvoiceRows
            };

            var independentCreditResponse = await _fortnoxHttpClient.CreateInvoiceAsync(connection, independentInvoice);
            details.Add(independentCreditResponse.FormatDetails());

            // A successful response without a document number is treated as a failure, and the
            // returned CreditNumber is null.
            if (!independentCreditResponse.IsSuccess || string.IsNullOrWhiteSpace(independentCreditResponse.Data?.DocumentNumber))
            {
                return (
                    CreditNumber: null,
                    InfoEntries: infoEntries,
                    ErrorMessage: "Kreditfakturan " + creditNumber + " har annullerats men det gick inte att skapa en säker ny kreditfaktura därefter: "
                        + (independentCreditResponse.Error ?? "okänt fel"),
                    ConnectionProblem: independentCreditResponse.IsConnectionProblem,
                    RetryAt: independentCreditResponse.RetryAtUtc);
            }

            infoEntries.Add("Kreditering: Kreditfaktura " + creditNumber + " kunde inte redigeras med rätt belopp (" + creditResponse.Error + "), så en helt ny kreditfaktura " + independentCreditResponse.Data.DocumentNumber + " skapades i stället.");

            // The new number is trimmed before the caller stores it.
            return (CreditNumber: independentCreditResponse.Data.DocumentNumber.Trim(), InfoEntries: infoEntries, ErrorMessage: null, ConnectionProblem: false, RetryAt: null);
        }

        /// <summary>
        /// Gets the reference a refund's credit invoice carries (ExternalInvoiceReference1): the order's reference and the refund
        /// </summary>
        protected static string GetRefundReference(FortnoxRefundSync refund)
        {
            // Builds the prefix, the order id, a hyphen, then the refund id: order 1042 with
            // refund 7 gives the prefix followed by "1042-7".
            return $"{FortnoxIntegrationDefaults.ExternalReferencePrefix}{refund.OrderId}-{refund.Id}";
        }
    }
}
