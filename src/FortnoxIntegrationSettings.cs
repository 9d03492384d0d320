/*
 * Holds the plugin's configuration and connection state as a nopCommerce settings object: client
 * credentials and scope and PKCE flags, tokens and the connected company's details, then options
 * for exporting orders as documents, ledger accounts, customer and item mapping, payments, refunds
 * and logging. The class holds only auto-properties with no logic, so any defaults or validation
 * happen wherever it is loaded and saved. The enum-typed properties come from the imported Domain
 * namespace.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.FortnoxIntegration
{
    public class FortnoxIntegrationSettings : ISettings
    {
        #region General

        public bool Enabled { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Scopes { get; set; }

        public bool UseServiceAccount { get; set; }

        public bool UsePkce { get; set; }



        /// <summary>
        /// The token fields, expiry times and granted scopes together describe the current
        /// connection; their nullable types let null mean that no token or time is held, rather
        /// than a default value.
        /// </summary>
        public string? AccessToken { get; set; }

        public string? RefreshToken { get; set; }

        public DateTime? AccessTokenExpiresOnUtc { get; set; }

        public DateTime? RefreshTokenIssuedOnUtc { get; set; }

        public string? GrantedScopes { get; set; }

        public string? ConnectionError { get; set; }

        public string? CompanyName { get; set; }

        public string? OrganizationNumber { get; set; }

        public string? CompanyVatNumber { get; set; }

        /// <summary>
        /// A non-nullable int, so before any value is assigned it reads as 0 rather than as
        /// missing.
        /// </summary>
        public int DatabaseNumber { get; set; }

        public string? AccountingMethod { get; set; }

        public DateTime? ConnectedOnUtc { get; set; }

        #endregion

        #region Export and Taxes

        public DocumentType DocumentType { get; set; }

        public ExportTrigger ExportTrigger { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue, and any date is on or after it.
        /// </summary>
        public DateTime ExportFromDateUtc { get; set; }

        /// <summary>
        /// Held as one string; splitting it into individual payment methods is left to the code
        /// that reads it.
        /// </summary>
        public string ExcludedPaymentMethods { get; set; }

        public bool SkipZeroTotalOrders { get; set; }

        /// <summary>
        /// No range check is made here, so zero or negative values are stored as given.
        /// </summary>
        public int MaxUploadAttempts { get; set; }

        public bool BookkeepInvoices { get; set; }

        public bool CreateInvoiceFromOrder { get; set; }

        public InvoiceDateSource InvoiceDateSource { get; set; }

        public DeliveryDateSource DeliveryDateSource { get; set; }

        public SalesType SalesType { get; set; }

        public TaxMode TaxMode { get; set; }

        public DocumentLanguage DocumentLanguage { get; set; }

        public string? PrintTemplate { get; set; }

        public string? TermsOfPaymentPaid { get; set; }

        public string? TermsOfPaymentUnpaid { get; set; }

        public int PaymentTermDays { get; set; }

        public string? OurReference { get; set; }

        public string? InvoiceRemarksPaid { get; set; }

        public string? InvoiceRemarksUnpaid { get; set; }

        public string? InvoiceComments { get; set; }

        public string? UnitCode { get; set; }

        #endregion 

        #region General Ledger

        /// <summary>
        /// Ledger accounts are plain ints that default to 0, so an account that was never set
        /// cannot be told apart from one explicitly set to 0.
        /// </summary>
        public int SalesAccount25 { get; set; }

        public int SalesAccount12 { get; set; }

        public int SalesAccount6 { get; set; }

        public int SalesAccount0 { get; set; }

        public int SalesAccountEuReverse { get; set; }

        public int SalesAccountExport { get; set; }

        public int RoundingAccount { get; set; }

        #endregion

        #region Customers

        public CustomerMode CustomerMode { get; set; }

        /// <summary>
        /// Declared non-nullable but not initialised here, so the value is null until it is loaded
        /// or assigned.
        /// </summary>
        public string CollectiveCustomerNumberPrefix { get; set; }

        public string CustomerNumberPrefix { get; set; }

        public bool UseCompanyAsCustomer { get; set; }

        #endregion

        #region Items

        public ItemSyncMode ItemSyncMode { get; set; }

        public ProductKey ProductKey { get; set; }

        #endregion

        #region Payments

        public bool UseOss { get; set; }


        /// <summary>
        /// Record each payment as a transaction in Fortnox.
        /// </summary>
        public bool RegisterPayments { get; set; }


        /// <summary>
        /// Bookkeep each transaction in Fortnox.
        /// </summary>
        public bool BookkeepPayments { get; set; }


        /// <summary>
        /// Default mode of payment for Fortnox transaction.
        /// </summary>
        public string DefaultModeOfPayment { get; set; }


        /// <summary>
        /// Map payment modes to those set in Fortnox.
        /// </summary>
        public string PaymentModeMappings { get; set; }


        /// <summary>
        /// Mark orders as paid in Fortnox after they are marked as paid.
        /// </summary>
        public bool MarkOrdersPaid { get; set; }

        #endregion 

        #region Misc

        /// <summary>
        /// Sync refunds as credit invoice.
        /// </summary>
        public bool SyncRefunds { get; set; }


        /// <summary>
        /// Void invoices for cancelled orders.
        /// </summary>
        public bool VoidCancelledOrders { get; set; }


        public bool AddInvoiceToOrderNotes { get; set; }

        public InvoiceEmailMode InvoiceEmailMode { get; set; }

        /// <summary>
        /// Mark the Fortnox invoice as sent.
        /// </summary>
        public bool MarkInvoiceSentInFortnox { get; set; }

        #endregion

        #region Logging

        public IntegrationLogMode LogMode { get; set; }

        /// <summary>
        /// Number of days before log records are deleted.
        /// </summary>
        public int LogRetentionDays { get; set; }

        public bool showDebugInfo { get; set; }

        #endregion   

        #region Other settings

        public string SerialNumber { get; set; }

        /// <summary>
        /// A separate value from PluginLog.ReleaseVersion; nothing in this class ties the two
        /// together.
        /// </summary>
        public int Version { get; set; }

        #endregion

    }
}
