/*
 * Sync record of one order: its upload (Status), document sending (DocumentStatus) and payment
 * registration (PaymentSyncStatus) tracks, each stored as an int …Id column, plus the Fortnox
 * document it became.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Domain
{
    public class FortnoxOrderSync : BaseEntity
    {
        public int OrderId { get; set; }
        public int StoreId { get; set; }

        public int StatusId { get; set; }
        /// <summary>
        /// Each of the three status properties is an enum view over its int column. The cast does
        /// not check the value, so an id with no matching member reads back as an unnamed enum
        /// value instead of failing.
        /// </summary>
        public FortnoxSyncStatus Status { get => (FortnoxSyncStatus)StatusId; set => StatusId = (int)value; }
        public int DocumentStatusId { get; set; }
        public FortnoxDocumentStatus DocumentStatus { get => (FortnoxDocumentStatus)DocumentStatusId; set => DocumentStatusId = (int)value; }
        public int PaymentSyncStatusId { get; set; }
        public FortnoxPaymentSyncStatus PaymentSyncStatus { get => (FortnoxPaymentSyncStatus)PaymentSyncStatusId; set => PaymentSyncStatusId = (int)value; }
        public FortnoxPaymentStatus PaymentStatus { get; set; }
        public DocumentType DocumentType { get; set; }
        public UploadSource LastSource { get; set; }

        public string InvoiceNumber { get; set; }
        public string FortnoxOrderNumber { get; set; }
        public string CustomerNumber { get; set; }
        public string CurrencyCode { get; set; }
        public string VatType { get; set; }
        public string Ocr { get; set; }
        public string InvoiceStatus { get; set; }
        public string PaymentNumber { get; set; }
        public decimal InvoiceTotal { get; set; }
        public decimal InvoiceBalance { get; set; }
        public bool IsBooked { get; set; }
        public int DatabaseNumber { get; set; }
        public int OrderNoteId { get; set; }

        /// <summary>
        /// FailDocumentAsync reports Attempts as the retry count for document failures. The
        /// Payment-prefixed trio keeps its own attempts, error and next attempt time.
        /// </summary>
        public int Attempts { get; set; }
        public string LastError { get; set; }
        public DateTime? NextAttemptOnUtc { get; set; }
        public DateTime? UncertainSinceUtc { get; set; }
        public int PaymentAttempts { get; set; }
        public string PaymentLastError { get; set; }
        public DateTime? PaymentNextAttemptOnUtc { get; set; }

        /// <summary>
        /// The model factory shows the latest of UploadedOnUtc, DocumentSentOnUtc,
        /// PaymentRegisteredOnUtc and MarkedPaidOnUtc as the record's update time.
        /// </summary>
        public DateTime? UploadedOnUtc { get; set; }
        public DateTime? DocumentSentOnUtc { get; set; }
        public DateTime? PaidOnUtc { get; set; }
        public DateTime? PaymentRegisteredOnUtc { get; set; }
        public DateTime? MarkedPaidOnUtc { get; set; }

        /// <summary>
        /// A null or whitespace-only number counts as no invoice.
        /// </summary>
        public bool HasInvoice() => !string.IsNullOrWhiteSpace(InvoiceNumber);

        /// <summary>
        /// An invoice or, when exported as an order, a Fortnox order exists
        /// </summary>
        public bool HasDocument() => HasInvoice() || !string.IsNullOrWhiteSpace(FortnoxOrderNumber);

        /// <summary>
        /// Prefers the invoice number. With neither document, it returns FortnoxOrderNumber as
        /// stored, which may be null or blank.
        /// </summary>
        public string GetDocumentNumber() => HasInvoice() ? InvoiceNumber : FortnoxOrderNumber;
    }

    /// <summary>
    /// IsExported needs both Uploaded status and a document number, so an Uploaded record with
    /// neither number is not exported.
    /// </summary>
    public static class FortnoxOrderSyncExtensions
    {
        /// <summary>
        /// Uploaded with a Fortnox document; false for a missing (null) record
        /// </summary>
        public static bool IsExported(this FortnoxOrderSync record) =>
            record is not null && record.Status == FortnoxSyncStatus.Uploaded && record.HasDocument();
    }
}
