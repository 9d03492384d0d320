/*
 * Carries one refund's state for the admin panel as a flat record: its status, credit invoice
 * details, retry bookkeeping and timestamps, plus the Id inherited from the nopCommerce entity
 * model base.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models;

public record FortnoxRefundModel : BaseNopEntityModel
{ 
    public string RefundType { get; set; } 
    /// <summary>
    /// StatusId and Status are separate settable values, and nothing here keeps the number and its
    /// text in agreement.
    /// </summary>
    public int StatusId { get; set; } 
    public string Status { get; set; } 
    public string RefundMethod { get; set; } 
    public string Amount { get; set; } 
    public string CreditInvoiceNumber { get; set; } 
    public string CreditInvoiceStatus { get; set; } 
    public bool IsBooked { get; set; } 
    public bool IsCancelled { get; set; } 
    public string RefundPaymentNumber { get; set; } 
    public bool HasPdf { get; set; } 
    public int Attempts { get; set; } 
    public string LastError { get; set; } 
    public DateTime? NextAttemptOn { get; set; } 
    public DateTime CreatedOn { get; set; } 
    public DateTime? CompletedOn { get; set; } 
    public bool CanSend { get; set; }
}
