/*
 * Plain data types shaped like the accounting service's article, invoice, order and
 * invoice-payment records. They hold no logic. An invoice or order carries its lines as a list of
 * FortnoxInvoiceRow and an optional FortnoxEmailInformation block, and a payment carries its
 * FortnoxWriteOff entries, so one whole document is a single object graph. Almost every
 * value-typed property is nullable, so a field nobody set stays null rather than becoming zero or
 * false, and "not given" can be told apart from a real zero.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Api
{
    /// <summary>
    /// Catalogue item record; invoice and order rows refer to an article through a property with
    /// the same name, ArticleNumber.
    /// </summary>
    public class FortnoxArticle
    {
        public string ArticleNumber { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// VAT is a nullable decimal here, while FortnoxInvoiceRow.VAT is a nullable int, so a rate
        /// copied from an article to a row needs an explicit conversion and loses any fraction.
        /// </summary>
        public decimal? VAT { get; set; }
        public decimal? SalesPrice { get; set; }
        public string EAN { get; set; }
        /// <summary>
        /// Ledger account numbers are held as nullable ints; null leaves the account unset rather
        /// than pointing at account 0.
        /// </summary>
        public int? SalesAccount { get; set; }
        public int? EUAccount { get; set; }
        public int? EUVATAccount { get; set; }
        public int? ExportAccount { get; set; }
        /// <summary>
        /// These three flags are tri-state: null means no value was given, which is not the same as
        /// false.
        /// </summary>
        public bool? Active { get; set; }
        public bool? WebshopArticle { get; set; }
        public bool? StockGoods { get; set; }
    }

    /// <summary>
    /// Optional e-mail details attached to an invoice or order; every part is a free string with no
    /// format check here.
    /// </summary>
    public class FortnoxEmailInformation
    {
        public string EmailAddressTo { get; set; }
        public string EmailAddressFrom { get; set; }
        public string EmailAddressCC { get; set; }
        public string EmailAddressBCC { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
    }

    /// <summary>
    /// One line of an invoice or order, shared by FortnoxInvoice.InvoiceRows and
    /// FortnoxOrder.OrderRows.
    /// </summary>
    public class FortnoxInvoiceRow
    {
        public string ArticleNumber { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Both quantities are strings, not numbers, so the caller formats them; formatting a
        /// decimal with ToString() uses the current culture, which decides the decimal separator.
        /// </summary>
        public string DeliveredQuantity { get; set; }
        public string OrderedQuantity { get; set; }
        public decimal? Price { get; set; }
        public int? VAT { get; set; }
        public string VATCode { get; set; }
        public string Unit { get; set; }
        public int? AccountNumber { get; set; }
        /// <summary>
        /// Discount is a bare number whose meaning depends on the free-text DiscountType next to
        /// it.
        /// </summary>
        public decimal? Discount { get; set; }
        public string DiscountType { get; set; }
        public int? RowId { get; set; }
        /// <summary>
        /// Price, the VAT-exclusive price and the two totals are separate nullable fields, so
        /// nothing here keeps them consistent with each other or with Price times quantity.
        /// </summary>
        public decimal? PriceExcludingVAT { get; set; }
        public decimal? Total { get; set; }
        public decimal? TotalExcludingVAT { get; set; }
    }

    /// <summary>
    /// Invoice record: buyer and delivery addresses, dates, terms, currency, lines, totals and
    /// booking status in one object.
    /// </summary>
    public class FortnoxInvoice
    {
        public string DocumentNumber { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string DeliveryName { get; set; }
        public string DeliveryAddress1 { get; set; }
        public string DeliveryAddress2 { get; set; }
        public string DeliveryZipCode { get; set; }
        public string DeliveryCity { get; set; }
        public string DeliveryCountry { get; set; }
        public string Phone1 { get; set; }
        /// <summary>
        /// Invoice, due and delivery dates are strings, so this type neither checks nor converts
        /// date formats.
        /// </summary>
        public string InvoiceDate { get; set; }
        public string DueDate { get; set; }
        public string DeliveryDate { get; set; }
        public string InvoiceType { get; set; }
        public string Language { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// CurrencyRate and CurrencyUnit are kept next to Currency; both stay null unless set,
        /// which is distinct from a rate of zero.
        /// </summary>
        public decimal? CurrencyRate { get; set; }
        public decimal? CurrencyUnit { get; set; }
        public bool? VATIncluded { get; set; }
        public string YourOrderNumber { get; set; }
        public string YourReference { get; set; }
        public string OurReference { get; set; }
        public string Remarks { get; set; }
        public string Comments { get; set; }
        public string TermsOfPayment { get; set; }
        public string WayOfDelivery { get; set; }
        public string TermsOfDelivery { get; set; }
        public string PrintTemplate { get; set; }
        public string PriceList { get; set; }
        public decimal? Freight { get; set; }
        public decimal? AdministrationFee { get; set; }
        public string ExternalInvoiceReference1 { get; set; }
        public string ExternalInvoiceReference2 { get; set; }
        public FortnoxEmailInformation EmailInformation { get; set; }
        /// <summary>
        /// Reference string used when the invoice is a credit invoice, together with the Credit
        /// flag.
        /// </summary>
        public string CreditInvoiceReference { get; set; }
        /// <summary>
        /// The line list is not initialised, so it is null until assigned and code adding rows must
        /// create it first.
        /// </summary>
        public System.Collections.Generic.List<FortnoxInvoiceRow> InvoiceRows { get; set; }
        /// <summary>
        /// Totals, rounding and balance are separate nullable fields; nothing in this type derives
        /// one from another.
        /// </summary>
        public decimal? Total { get; set; }
        public decimal? TotalVAT { get; set; }
        public decimal? TotalToPay { get; set; }
        public decimal? Net { get; set; }
        public decimal? Gross { get; set; }
        public decimal? RoundOff { get; set; }
        public decimal? Balance { get; set; }
        /// <summary>
        /// Status flags are nullable, so an invoice read back without them shows null, not false.
        /// </summary>
        public bool? Booked { get; set; }
        public bool? Cancelled { get; set; }
        public bool? Credit { get; set; }
        public bool? Sent { get; set; }
        public string FinalPayDate { get; set; }
        public string OCR { get; set; }
        public string OrganisationNumber { get; set; }
        public string AccountingMethod { get; set; }
        public string VoucherNumber { get; set; }
        public string VoucherSeries { get; set; }
        public string VoucherYear { get; set; }
        public string InvoiceReference { get; set; }
        public string OrderReference { get; set; }
        public string EUQuarterlyReport { get; set; }
    }

    /// <summary>
    /// Order record: a smaller set of fields than FortnoxInvoice, with no country or invoice-total
    /// fields, and the same row type for its lines.
    /// </summary>
    public class FortnoxOrder
    {
        public string DocumentNumber { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string DeliveryName { get; set; }
        public string DeliveryAddress1 { get; set; }
        public string DeliveryAddress2 { get; set; }
        public string DeliveryZipCode { get; set; }
        public string DeliveryCity { get; set; }
        public string Phone1 { get; set; }
        public string OrderDate { get; set; }
        public string DeliveryDate { get; set; }
        public string Language { get; set; }
        public string Currency { get; set; }
        public bool? VATIncluded { get; set; }
        public string YourOrderNumber { get; set; }
        public string YourReference { get; set; }
        public string OurReference { get; set; }
        public string Remarks { get; set; }
        public string Comments { get; set; }
        public string TermsOfPayment { get; set; }
        public string PrintTemplate { get; set; }
        public string ExternalInvoiceReference1 { get; set; }
        public string ExternalInvoiceReference2 { get; set; }
        public FortnoxEmailInformation EmailInformation { get; set; }
        /// <summary>
        /// Uses FortnoxInvoiceRow for order lines, so a row built for an invoice can be reused
        /// unchanged on an order.
        /// </summary>
        public System.Collections.Generic.List<FortnoxInvoiceRow> OrderRows { get; set; }
        public decimal? Total { get; set; }
        public bool? Cancelled { get; set; }
        /// <summary>
        /// String link from an order to an invoice; null when no invoice reference is set.
        /// </summary>
        public string InvoiceReference { get; set; }
        public bool? Sent { get; set; }
    }

    /// <summary>
    /// Part of a payment booked to another account instead of against the invoice; the account
    /// number is a string here, unlike the nullable int accounts on articles and rows.
    /// </summary>
    public class FortnoxWriteOff
    {
        public decimal? Amount { get; set; }
        public string AccountNumber { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Payment registered against an invoice. InvoiceNumber is a nullable int while
    /// FortnoxInvoice.DocumentNumber is a string, so linking the two needs a parse.
    /// </summary>
    public class FortnoxInvoicePayment
    {
        public string Number { get; set; }
        public int? InvoiceNumber { get; set; }
        /// <summary>
        /// Amount and AmountCurrency are separate fields, with Currency, CurrencyRate and
        /// CurrencyUnit describing how they relate; nothing here computes one from the other.
        /// </summary>
        public decimal? Amount { get; set; }
        public decimal? AmountCurrency { get; set; }
        public string Currency { get; set; }
        public decimal? CurrencyRate { get; set; }
        public decimal? CurrencyUnit { get; set; }
        public string PaymentDate { get; set; }
        public string ModeOfPayment { get; set; }
        public int? ModeOfPaymentAccount { get; set; }
        public bool? Booked { get; set; }
        public string Source { get; set; }
        public string VoucherNumber { get; set; }
        public string VoucherSeries { get; set; }
        public string VoucherYear { get; set; }
        /// <summary>
        /// Not initialised, so it stays null when a payment has no write-offs.
        /// </summary>
        public System.Collections.Generic.List<FortnoxWriteOff> WriteOffs { get; set; }
    }
}
