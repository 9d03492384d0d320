/*
 * Option and status enums for the integration, mostly numbered in steps of 10. Every status enum
 * puts Skipped at 70. The search and log methods take status, log type and level as int ids, so
 * these numbers are the values those filters compare against, and renumbering a member changes
 * what existing filters match. Separate status enums track order upload, document sending, payment
 * registration and refunds, so one order can be in a different state on each track.
 */
namespace MelveVo.Plugin.Misc.FortnoxIntegration.Domain
{
    public enum CustomerMode
    {
        CollectiveCustomer = 0,
        PerCustomer = 10
    }

    public enum CustomerType
    {
        Any = 0,
        Business = 10,
        Consumer = 20
    }

    public enum DeliveryDateSource
    {
        InvoiceDate = 0,
        ShippedDate = 10,
        OrderDate = 20
    }

    public enum DocumentLanguage
    {
        Swedish = 0,
        English = 10,
        CustomerLanguage = 20
    }

    public enum DocumentType
    {
        Invoice = 0,
        Order = 10
    }

    public enum ExportTrigger
    {
        Manual = 0,
        OrderPaid = 10,
        OrderPlaced = 20,
        OrderShipped = 30,
        OrderCompleted = 40
    }

    /// <summary>
    /// Sending state of a document, separate from the upload state in FortnoxSyncStatus.
    /// </summary>
    public enum FortnoxDocumentStatus
    {
        None = 0,
        Pending = 10,
        Sent = 20,
        Failed = 30,
        Abandoned = 40,
        Skipped = 70
    }

    /// <summary>
    /// Levels rise with severity, from 10 to 30, so a higher number means a worse outcome.
    /// </summary>
    public enum FortnoxLogLevel
    {
        Success = 10,
        Warning = 20,
        Error = 30
    }

    public enum FortnoxLogType
    {
        Connection = 10,
        OrderUpload = 20,
        Payment = 30,
        Customer = 40,
        Article = 50,
        CreditInvoice = 60,
        PaymentStatus = 70,
        Tax = 80,
        Document = 90,
        Bookkeeping = 100,
        Invoice = 110,
        General = 120
    }

    public enum FortnoxPaymentStatus
    {
        None = 0,
        Open = 10,
        Paid = 20,
        Voided = 30
    }

    /// <summary>
    /// Payment registration state, separate from FortnoxPaymentStatus, which has no Pending, Failed
    /// or Skipped members.
    /// </summary>
    public enum FortnoxPaymentSyncStatus
    {
        None = 0,
        Pending = 10,
        Registered = 20,
        Failed = 30,
        Abandoned = 40,
        Skipped = 70
    }

    public enum FortnoxRefundMethod
    {
        None = 0,
        CreditInvoice = 10,
        InvoiceCancelled = 20,
        OrderCancelled = 30
    }

    /// <summary>
    /// Refund statuses start at Pending = 10, with no zero member, so a
    /// default(FortnoxRefundStatus) is not a named value.
    /// </summary>
    public enum FortnoxRefundStatus
    {
        Pending = 10,
        Created = 20,
        Failed = 30,
        Abandoned = 40,
        Skipped = 70
    }

    public enum FortnoxRefundType
    {
        Partial = 10,
        Full = 20,
        Void = 30
    }

    /// <summary>
    /// Upload state of an order; it adds Voided = 50, which the other status enums lack.
    /// </summary>
    public enum FortnoxSyncStatus
    {
        Pending = 10,
        Uploaded = 20,
        Failed = 30,
        Abandoned = 40,
        Voided = 50,
        Skipped = 70
    }

    /// <summary>
    /// Log filter levels ordered from most to least verbose, 0 to 20.
    /// </summary>
    public enum IntegrationLogMode
    {
        All = 0,
        WarningsAndErrors = 10,
        ErrorsOnly = 20
    }

    public enum InvoiceDateSource
    {
        OrderCreated = 0,
        OrderPaid = 10,
        ExportDate = 20
    }

    public enum InvoiceEmailMode
    {
        None = 0,
        NopCommerce = 10,
        Fortnox = 20
    }

    public enum ItemSyncMode
    {
        CustomLines = 0,
        MatchExisting = 10,
        MatchAndCreate = 20
    }

    /// <summary>
    /// Which product field is used as the article key when matching items.
    /// </summary>
    public enum ProductKey
    {
        Sku = 0,
        Id = 10,
        Gtin = 20,
        ManufacturerPartNumber = 30
    }

    public enum SalesType
    {
        Goods = 0,
        Services = 10
    }

    public enum TaxMode
    {
        Auto = 0,
        Net = 10,
        Gross = 20
    }

    public enum UploadSource
    {
        None = 0,
        Scheduled = 10,
        Manual = 20,
        Bulk = 30,
        Event = 40
    }
}
