/*
 * Sync record of one refund of an order and the Fortnox credit invoice it became; the status is
 * stored as the int StatusId column.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Domain
{
    public class FortnoxRefundSync : BaseEntity
    {
        public int OrderId { get; set; }
        public int StoreId { get; set; }

        public int StatusId { get; set; }
        public FortnoxRefundStatus Status { get => (FortnoxRefundStatus)StatusId; set => StatusId = (int)value; }
        public FortnoxRefundType RefundType { get; set; }
        public FortnoxRefundMethod RefundMethod { get; set; }

        public decimal Amount { get; set; }
        public string CreditInvoiceNumber { get; set; }
        public string CreditInvoiceStatus { get; set; }
        public string RefundPaymentNumber { get; set; }
        public bool IsBooked { get; set; }
        public int DatabaseNumber { get; set; }

        public int Attempts { get; set; }
        public string LastError { get; set; }
        public DateTime? NextAttemptOnUtc { get; set; }
        public DateTime? UncertainSinceUtc { get; set; }

        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }
}
