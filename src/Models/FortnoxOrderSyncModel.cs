/*
 * Holds one order's sync state as a flat grid row, keeping raw ids beside their display strings so
 * the grid can show text while other code compares numbers. It is a record derived from
 * BaseNopEntityModel and has no behaviour beyond its constructor. Whoever fills it must set each
 * id and its matching text together, because nothing here keeps them in step. Properties tagged
 * NopResourceDisplayName take localized labels from those keys, while untagged ones have no label
 * key here.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models
{
    /// <summary>
    /// One row in the sync worklist (Fortnox orders grid).
    /// </summary>
    public record FortnoxOrderSyncModel : BaseNopEntityModel
    {
        /// <summary>
        /// Starts Refunds as an empty list so callers can iterate or add without a null check; an
        /// object initializer that assigns Refunds still replaces it, even with null.
        /// </summary>
        public FortnoxOrderSyncModel()
        {
            Refunds = new List<FortnoxRefundModel>();
        }

        public int OrderId { get; set; }

        /// <summary>
        /// The resource key ending in OrderId labels this custom order number text, not the numeric
        /// OrderId above.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.OrderId")]
        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// The raw id and the text below are separate settable properties, so changing one never
        /// updates the other.
        /// </summary>
        public int StatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Status")]
        public string Status { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.DocumentType")]
        public string DocumentType { get; set; }
        /// <summary>
        /// Declared after its display string, unlike the other id and text pairs, but it pairs with
        /// DocumentType in the same way.
        /// </summary>
        public int DocumentTypeId { get; set; }

        /// <summary>Fortnox payment status id (FortnoxPaymentStatus).</summary>
        public int PaymentStatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.PaymentStatus")]
        public string PaymentStatus { get; set; }

        /// <summary>Raw sync-status id for the payment cell.</summary>
        public int PaymentSyncStatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.PaymentSyncStatus")]
        public string PaymentSyncStatus { get; set; }

        /// <summary>Raw sync-status id for the document cell.</summary>
        public int DocumentStatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.DocumentStatus")]
        public string DocumentStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.InvoiceNumber")]
        public string InvoiceNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.FortnoxOrderNumber")]
        public string FortnoxOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.InvoiceStatus")]
        public string InvoiceStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.InvoiceTotal")]
        public string InvoiceTotal { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.VatType")]
        public string VatType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Customer")]
        public string CustomerNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Ocr")]
        public string Ocr { get; set; }

        public bool IsBooked { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.LastSource")]
        public string LastSource { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Attempts")]
        public int Attempts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.LastError")]
        public string LastError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.NextAttemptOn")]
        public DateTime? NextAttemptOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.UploadedOn")]
        public DateTime? UploadedOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.PaidOn")]
        public DateTime? PaidOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.MarkedPaidOn")]
        public DateTime? MarkedPaidOn { get; set; }

        /// <summary>Payment-column fields (about the payment marker, not the document).</summary>
        public string PaymentNumber { get; set; }
        /// <summary>
        /// These mirror LastError and NextAttemptOn for the payment marker and carry no label key
        /// of their own.
        /// </summary>
        public string PaymentLastError { get; set; }
        public DateTime? PaymentNextAttemptOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.PaymentRegisteredOn")]
        public DateTime? PaymentRegisteredOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.DocumentSentOn")]
        public DateTime? DocumentSentOn { get; set; }

        /// <summary>
        /// Being non-nullable, this holds default(DateTime) when never set, rather than null like
        /// the other dates.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.UpdatedOn")]
        public DateTime UpdatedOn { get; set; }

        /// <summary>
        /// Kept apart from the Refunds list, so nothing here derives the summary from its entries
        /// or checks that the two agree.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Refunds")]
        public string RefundsSummary { get; set; }

        public string OpenInFortnoxUrl { get; set; }
        public bool HasDocument { get; set; }
        public bool IsEnabled { get; set; }
        public bool CanEdit { get; set; }
        public bool CanViewLog { get; set; }

        public bool HasPdf { get; set; }
        public bool CanRegisterPayment { get; set; }

        public int LogCount { get; set; }
        /// <summary>
        /// As a record, two rows compare by value, yet this list compares by reference, so rows
        /// whose refunds have equal contents in different lists are unequal.
        /// </summary>
        public IList<FortnoxRefundModel> Refunds { get; set; }
    }
}
