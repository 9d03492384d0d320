// Stand-in for the Fortnox API: its configuration and the records it keeps in memory (PascalCase JSON names as in API v3).
using System.Text.Json.Serialization;

namespace FortnoxApi;

public sealed class StandInOptions
{
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string AllowedScopes { get; set; } = "";
    public List<string> RedirectUris { get; set; } = [];
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;
    public int RefreshTokenLifetimeDays { get; set; } = 45;
    public int AuthorizationCodeLifetimeSeconds { get; set; } = 600;
    public int RequestsPerFiveSeconds { get; set; } = 25;
    public bool RoundOffToWholeKronor { get; set; }
    public CompanyOptions Company { get; set; } = new();
    public List<Unit> Units { get; set; } = [];
    public List<Currency> Currencies { get; set; } = [];
    public List<TermsOfPayment> TermsOfPayments { get; set; } = [];
    public List<ModeOfPayment> ModesOfPayments { get; set; } = [];
    public List<PrintTemplate> PrintTemplates { get; set; } = [];
    public List<FinancialYear> FinancialYears { get; set; } = [];
    public List<PreDefinedAccount> PreDefinedAccounts { get; set; } = [];
}

public sealed class CompanyOptions
{
    public string CompanyName { get; set; } = "";
    public string OrganizationNumber { get; set; } = "";
    public string VATNumber { get; set; } = "";
    public int DatabaseNumber { get; set; }
    public string Address { get; set; }
    public string ZipCode { get; set; }
    public string City { get; set; }
    public string CountryCode { get; set; } = "SE";
    public string Email { get; set; }
    public string Phone { get; set; }
    public string DefaultTermsOfPayment { get; set; } = "30";
}

public sealed class Unit
{
    public string Code { get; set; }
    public string Description { get; set; }
    public string CodeEnglish { get; set; }
}

public sealed class Currency
{
    public string Code { get; set; }
    public string Description { get; set; }
    public decimal? BuyRate { get; set; }
    public decimal? SellRate { get; set; }
    public decimal? Unit { get; set; }
}

public sealed class TermsOfPayment
{
    public string Code { get; set; }
    public string Description { get; set; }
    [JsonIgnore]
    public int Days { get; set; }
}

public sealed class ModeOfPayment
{
    public string Code { get; set; }
    public string Description { get; set; }
    public int? AccountNumber { get; set; }
}

public sealed class PrintTemplate
{
    public string Template { get; set; }
    public string Name { get; set; }
    [JsonIgnore]
    public string Type { get; set; } = "invoice";
}

public sealed class FinancialYear
{
    public int Id { get; set; }
    public string FromDate { get; set; }
    public string ToDate { get; set; }
    public string AccountChartType { get; set; }
    public string AccountingMethod { get; set; }
}

public sealed class PreDefinedAccount
{
    public string Name { get; set; }
    public int? Account { get; set; }
}

public sealed class Customer
{
    public string CustomerNumber { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string VATType { get; set; }
    public string VATNumber { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string ZipCode { get; set; }
    public string City { get; set; }
    public string CountryCode { get; set; }
    public string Email { get; set; }
    public string EmailInvoice { get; set; }
    public string Phone1 { get; set; }
    public string Currency { get; set; }
    public string DeliveryName { get; set; }
    public string DeliveryAddress1 { get; set; }
    public string DeliveryAddress2 { get; set; }
    public string DeliveryZipCode { get; set; }
    public string DeliveryCity { get; set; }
    public string DeliveryCountryCode { get; set; }
    public string Comments { get; set; }
    public bool? Active { get; set; }
    public string SalesAccount { get; set; }
    public string TermsOfPayment { get; set; }
}

public sealed class Article
{
    public string ArticleNumber { get; set; }
    public string Description { get; set; }
    public string Type { get; set; }
    public string Unit { get; set; }
    public decimal? VAT { get; set; }
    public decimal? SalesPrice { get; set; }
    public string EAN { get; set; }
    public int? SalesAccount { get; set; }
    public bool? Active { get; set; }
    public bool? WebshopArticle { get; set; }
}

public sealed class EmailInformation
{
    public string EmailAddressTo { get; set; }
    public string EmailAddressCC { get; set; }
    public string EmailSubject { get; set; }
    public string EmailBody { get; set; }
}

public sealed class DocumentRow
{
    public int? RowId { get; set; }
    public string ArticleNumber { get; set; }
    public string Description { get; set; }
    public string OrderedQuantity { get; set; }
    public string DeliveredQuantity { get; set; }
    public decimal? Price { get; set; }
    public decimal? PriceExcludingVAT { get; set; }
    public decimal? VAT { get; set; }
    public string VATCode { get; set; }
    public string Unit { get; set; }
    public int? AccountNumber { get; set; }
    public decimal? Discount { get; set; }
    public string DiscountType { get; set; }
    public decimal? Total { get; set; }
    public decimal? TotalExcludingVAT { get; set; }
}

/// <summary>What an invoice and an order have in common; the computed fields are written only by the store.</summary>
public abstract class SalesDocument
{
    [JsonPropertyOrder(-1)]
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
    public string DeliveryDate { get; set; }
    public string Language { get; set; }
    public string Currency { get; set; }
    public decimal? CurrencyRate { get; set; }
    public decimal? CurrencyUnit { get; set; }
    public bool? VATIncluded { get; set; }
    public string VATType { get; set; }
    public string YourOrderNumber { get; set; }
    public string YourReference { get; set; }
    public string OurReference { get; set; }
    public string Remarks { get; set; }
    public string Comments { get; set; }
    public string TermsOfPayment { get; set; }
    public string PrintTemplate { get; set; }
    public string ExternalInvoiceReference1 { get; set; }
    public string ExternalInvoiceReference2 { get; set; }
    public EmailInformation EmailInformation { get; set; }
    public decimal? Net { get; set; }
    public decimal? Gross { get; set; }
    public decimal? TotalVAT { get; set; }
    public decimal? RoundOff { get; set; }
    public decimal? Total { get; set; }
    public bool? Cancelled { get; set; }
    public bool? Sent { get; set; }

    [JsonIgnore]
    public DateTime LastModifiedUtc { get; set; }

    [JsonIgnore]
    public abstract List<DocumentRow> Rows { get; set; }

    [JsonIgnore]
    public abstract string Date { get; set; }
}

public sealed class Invoice : SalesDocument
{
    public string InvoiceDate { get; set; }
    public string DueDate { get; set; }
    public string InvoiceType { get; set; }
    public string CreditInvoiceReference { get; set; }
    public string OrderReference { get; set; }
    public List<DocumentRow> InvoiceRows { get; set; }
    public decimal? TotalToPay { get; set; }
    public decimal? Balance { get; set; }
    public bool? Booked { get; set; }
    public bool? Credit { get; set; }
    public string FinalPayDate { get; set; }
    public string OCR { get; set; }
    public string AccountingMethod { get; set; }
    public string VoucherNumber { get; set; }
    public string VoucherSeries { get; set; }
    public string VoucherYear { get; set; }

    [JsonIgnore]
    public override List<DocumentRow> Rows { get => InvoiceRows; set => InvoiceRows = value; }

    [JsonIgnore]
    public override string Date { get => InvoiceDate; set => InvoiceDate = value; }
}

public sealed class Order : SalesDocument
{
    public string OrderDate { get; set; }
    public string InvoiceReference { get; set; }
    public List<DocumentRow> OrderRows { get; set; }

    [JsonIgnore]
    public override List<DocumentRow> Rows { get => OrderRows; set => OrderRows = value; }

    [JsonIgnore]
    public override string Date { get => OrderDate; set => OrderDate = value; }
}

public sealed class WriteOff
{
    public decimal? Amount { get; set; }
    public string AccountNumber { get; set; }
    public string Description { get; set; }
}

public sealed class InvoicePayment
{
    public string Number { get; set; }
    public int? InvoiceNumber { get; set; }
    public decimal? Amount { get; set; }
    public decimal? AmountCurrency { get; set; }
    public string Currency { get; set; }
    public decimal? CurrencyRate { get; set; }
    public decimal? CurrencyUnit { get; set; }
    public string PaymentDate { get; set; }
    public string ModeOfPayment { get; set; }
    public int? ModeOfPaymentAccount { get; set; }
    public string InvoiceCustomerNumber { get; set; }
    public string InvoiceCustomerName { get; set; }
    public decimal? InvoiceTotal { get; set; }
    public bool? Booked { get; set; }
    public string Source { get; set; }
    public string VoucherNumber { get; set; }
    public string VoucherSeries { get; set; }
    public string VoucherYear { get; set; }
    public List<WriteOff> WriteOffs { get; set; }
}
