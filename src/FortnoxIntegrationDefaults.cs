using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.FortnoxIntegration
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class FortnoxIntegrationDefaults
    {
        /// <summary>
        /// The task type of the export task
        /// </summary>
        public const string TaskType = "MelveVo.Plugin.Misc.FortnoxIntegration.FortnoxIntegrationTask";

        /// <summary>
        /// The task name of the export task
        /// </summary>
        public const string TaskName = "Fortnox (export orders)";

        /// <summary>
        /// The base URL of the Fortnox REST API (v3); the host's configuration ("Fortnox:ApiUrl") overrides it
        /// </summary>
        public static string ApiBaseUrl { get; set; } = "https://api.fortnox.se/3/";

        /// <summary>
        /// The Fortnox OAuth 2.0 authorization endpoint (Authorization Code flow); the host's configuration
        /// ("Fortnox:AuthorizeUrl") overrides it
        /// </summary>
        public static string AuthorizeUrl { get; set; } = "https://apps.fortnox.se/oauth-v1/auth";

        /// <summary>
        /// The Fortnox OAuth 2.0 token endpoint: authorization code exchange and refresh token grant; the host's
        /// configuration ("Fortnox:TokenUrl") overrides it
        /// </summary>
        public static string TokenUrl { get; set; } = "https://apps.fortnox.se/oauth-v1/token";

        /// <summary>
        /// The web application to which the user must log in to authorize third party clients
        /// </summary>
        public const string AppBaseUrl = "https://apps.fortnox.se/";

        /// <summary>
        /// The User-Agent header for Fortnox requests
        /// </summary>
        public const string UserAgent = "MelveVo-nopCommerce-FortnoxIntegration/1.00";

        /// <summary>
        /// The default scopes requested when authorizing the app
        /// </summary>
        public const string DefaultScopes = "companyinformation settings customer article invoice payment bookkeeping currency print order";

        /// <summary>
        /// The timeout of Fortnox API requests, in seconds
        /// </summary>
        public const int RequestTimeoutSeconds = 60;

        /// <summary>
        /// The timeout of OAuth token requests, in seconds
        /// </summary>
        public const int TokenTimeoutSeconds = 30;

        /// <summary>
        /// The minimum interval between Fortnox API requests
        /// </summary>
        public static TimeSpan MinRequestInterval => TimeSpan.FromMilliseconds(220);

        /// <summary>
        /// The maximum time to wait before retrying a request that was throttled (429) or failed
        /// with a server error, when the response contains no usable Retry-After header
        /// </summary>
        public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(30);

        /// <summary>
        /// The maximum number of attempts for a single Fortnox API request
        /// </summary>
        public const int MaxAttemptsPerRequest = 4;

        /// <summary>
        /// The fallback lifetime of an access token, in seconds, when the token response does not
        /// contain "expires_in"
        /// </summary>
        public const int DefaultAccessTokenLifetimeSeconds = 3600;

        /// <summary>
        /// The safety margin subtracted from an access token's lifetime: tokens are considered
        /// expired this long before they actually expire
        /// </summary>
        public static TimeSpan AccessTokenRenewalMargin => TimeSpan.FromMinutes(5);

        /// <summary>
        /// The lifetime of a refresh token, in days
        /// </summary>
        public const int RefreshTokenLifetimeDays = 45;

        /// <summary>
        /// The number of days since the last refresh token renewal after which the store owner is
        /// warned that the refresh token is about to expire
        /// </summary>
        public const int RefreshTokenWarningDays = 40;

        /// <summary>
        /// The lifetime of authorization state values (anti-CSRF protection in the OAuth authorize flow)
        /// </summary>
        public static TimeSpan AuthorizationStateLifetime => TimeSpan.FromMinutes(30);

        /// <summary>
        /// The time to wait for a manually started run
        /// </summary>
        public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

        /// <summary>
        /// The overlap of consecutive status checks
        /// </summary>
        public static TimeSpan StatusCheckOverlap => TimeSpan.FromHours(1);

        /// <summary>
        /// The currency of amounts sent to Fortnox
        /// </summary>
        public const string HomeCurrency = "SEK";

        /// <summary>
        /// The time zone of dates sent to Fortnox
        /// </summary>
        public const string TimeZoneId = "Europe/Stockholm";

        /// <summary>
        /// The page size used when fetching lists from Fortnox
        /// </summary>
        public const int ListPageSize = 500;

        /// <summary>
        /// The maximum number of Fortnox pages scanned by a status check
        /// </summary>
        public const int StatusCheckMaxPages = 20;

        /// <summary>
        /// The maximum lengths of Fortnox text fields sent by the plugin
        /// </summary>
        public const int MaxRowDescriptionLength = 255;
        public const int MaxUnitLength = 20;
        public const int MaxRemarksLength = 1024;
        public const int MaxYourOrderNumberLength = 75;
        public const int MaxYourReferenceLength = 50;
        public const int MaxOurReferenceLength = 50;
        public const int MaxExternalReferenceLength = 80;
        public const int MaxZipCodeLength = 10;
        public const int MaxArticleNumberLength = 50;
        public const int MaxArticleDescriptionLength = 200;
        public const int MaxEanLength = 30;
        public const int MaxCustomerNumberLength = 50;
        public const int MaxEmailSubjectLength = 100;

        /// <summary>
        /// The Fortnox document VAT types
        /// </summary>
        public const string VatTypeSe = "SEVAT";
        public const string VatTypeSeReversed = "SEREVERSEDVAT";
        public const string VatTypeEuReversed = "EUREVERSEDVAT";
        public const string VatTypeEu = "EUVAT";
        public const string VatTypeExport = "EXPORT";

        /// <summary>
        /// A VAT-free treatment: Fortnox has no such VAT type, so it is not one of <see cref="VatTypes"/>
        /// </summary>
        public const string VatTypeVatFree = "VATFREE";

        /// <summary>
        /// The country code of Sweden (domestic invoices; used for the VAT treatment decision)
        /// </summary>
        public const string SwedenCountryCode = "SE";

        /// <summary>
        /// The document language codes of Fortnox (Language: SV, EN); the Swedish one is also the prefix of Swedish cultures
        /// </summary>
        public const string SwedishCode = "SV";
        public const string EnglishCode = "EN";

        /// <summary>
        /// The number of days a document is kept in the local queue and retried
        /// </summary>
        public const int UploadRecoveryDays = 30;

        /// <summary>
        /// The page size used when scanning orders
        /// </summary>
        public const int ScanPageSize = 200;

        /// <summary>
        /// The page size of the queue processing loop
        /// </summary>
        public const int QueueBatchSize = 50;

        /// <summary>
        /// The maximum length of Fortnox number fields
        /// </summary>
        public const int MaxNumberLength = 50;

        /// <summary>
        /// The maximum size (characters) of the ErrorDetails of sync log entries
        /// </summary>
        public const int MaxLoggedDetailsLength = 100000;

        /// <summary>
        /// The order note prefix of plugin entries
        /// </summary>
        public const string OrderNotePrefix = "Fortnox.";

        /// <summary>
        /// The DocumentNumber prefix in ExternalReference
        /// </summary>
        public const string ExternalReferencePrefix = "nop:";

        /// <summary>
        /// The StoreName prefix in ExternalReference
        /// </summary>
        public const string StoreReferencePrefix = "store:";

        /// <summary>
        /// The minutes for which a fetched Fortnox list is reused
        /// </summary>
        public const int ListCacheMinutes = 60;

        /// <summary>
        /// The number of days covered by the first status check of a store
        /// </summary>
        public const int StatusCheckInitialDays = 30;

        /// <summary>
        /// The number of days after the upload when the Mark Paid job first tries to mark invoices paid
        /// </summary>
        public const int MarkPaidRetryDays = 7;

        /// <summary>
        /// The maximum number of invoices per mark paid run
        /// </summary>
        public const int MarkPaidRetryBatchSize = 20;

        /// <summary>
        /// The message template of Fortnox invoice notification emails
        /// </summary>
        public const string InvoiceEmailTemplateName = "MelveVo.FortnoxIntegration.InvoiceCustomerNotification";

        /// <summary>
        /// The folder where Fortnox invoice PDFs are saved
        /// </summary>
        public const string DocumentsFolder = "~/App_Data/MelveVo.FortnoxIntegration/";

        /// <summary>
        /// The path of the plugin's views before and after a view name
        /// </summary>
        public const string ViewsPath = "~/Plugins/MelveVo.Plugin.Misc.FortnoxIntegration/Views/";
        public const string ViewFileExtension = ".cshtml";

        /// <summary>
        /// The prefix of the resource keys of the VAT type names (the VAT type is appended)
        /// </summary>
        public const string VatTypeResourcePrefix = "Plugins.MelveVo.FortnoxIntegration.TaxMapping.VatType.";

        /// <summary>
        /// The value of the "any" item of the tax mapping drop-downs (store or country 0)
        /// </summary>
        public const string DefaultItemValue = "0";

        /// <summary>
        /// The generic attribute names of the admin page block states
        /// </summary>
        public const string HideOrderBlockAttribute = "ZENDATRAFortnoxIntegrationPage.HideOrderBlock";
        public const string HideSyncSearchBlockAttribute = "ZENDATRAFortnoxIntegrationPage.HideSyncSearchBlock";
        public const string HideLogSearchBlockAttribute = "ZENDATRAFortnoxIntegrationPage.HideLogSearchBlock";

        /// <summary>
        /// The generic attribute name of the OAuth state
        /// </summary>
        public const string OAuthStateAttribute = "ZENDATRAFortnoxIntegration.OAuthState";

        /// <summary>
        /// The prefix of plugin generic attributes
        /// </summary>
        public const string GenericAttributePrefix = "ZENDATRAFortnoxIntegration";

        /// <summary>
        /// The setting key prefix of the last status check
        /// </summary>
        public const string StatusCheckSettingPrefix = "FortnoxIntegrationSettings.LastStatusCheck.";

        /// <summary>
        /// The tolerance of amount rounding differences
        /// </summary>
        public const decimal RoundingTolerance = 0.05m;

        /// <summary>
        /// The maximum adjustment amount
        /// </summary>
        public const decimal MaxAdjustment = 1.00m;

        /// <summary>
        /// The maximum write-off amount
        /// </summary>
        public const decimal MaxWriteOff = 1.00m;

        /// <summary>
        /// The retry delays after a failed export attempt: 5 min, 15 min, 30 min, 1 h, 2 h, 4 h,
        /// 8 h, 12 h, 24 h
        /// </summary>
        public static TimeSpan[] RetryDelays { get; } =
        {
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(8),
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(24)
        };

        /// <summary>
        /// The Swedish VAT rates
        /// </summary>
        public static IReadOnlyList<decimal> SwedishVatRates { get; } = new[] { 25m, 12m, 6m, 0m };

        /// <summary>
        /// The maximum EU VAT rate (Hungary, 27%)
        /// </summary>
        public const decimal MaxEuVatRate = 27;

        /// <summary>
        /// The VAT types the plugin can send (domestic, reverse charge, cross border, export)
        /// </summary>
        public static IReadOnlyList<string> VatTypes { get; } = new[]
        {
            VatTypeSe, VatTypeSeReversed, VatTypeEuReversed, VatTypeEu, VatTypeExport
        };

        /// <summary>
        /// Fortnox error codes that indicate an authorization problem
        /// </summary>
        public static IReadOnlySet<int> AuthorizationErrorCodes { get; } = new HashSet<int>
        {
            2000310,
            2000311,
            2003275,
            2000663,
            2001101,
            2001103
        };

        /// <summary>
        /// Fortnox error codes that indicate a missing entity
        /// </summary>
        public static IReadOnlySet<int> NotFoundErrorCodes { get; } = new HashSet<int>
        {
            2000204,
            2000433,
            2001302,
            2000428
        };

        /// <summary>
        /// The EU country codes (ISO 3166-1 alpha-2)
        /// </summary>
        public static IReadOnlySet<string> EuCountries { get; } = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
        {
            "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU", "IE",
            "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SI", "SK"
        };

        /// <summary>
        /// The Fortnox date format and the format of the "lastmodified" filter (Swedish local time)
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd";
        public const string TimestampFormat = "yyyy-MM-dd HH:mm";

        /// <summary>
        /// The content types asked for when downloading a PDF document: the preferred one, then the classic one after HTTP 406
        /// </summary>
        public const string PdfContentType = "application/pdf";
        public const string OctetStreamContentType = "application/octet-stream";

        /// <summary>
        /// The hints appended to authorization errors
        /// </summary>
        public const string ReauthorizeHint = " Authorize the integration again in the plugin settings.";
        public const string AuthorizationScopeHint = " Check the scopes of the Fortnox app and the Fortnox user's permissions, then authorize the integration again.";

        /// <summary>
        /// The Fortnox API resources (paths relative to <see cref="ApiBaseUrl"/>) and the roots of their JSON envelopes
        /// </summary>
        public const string CompanyInformationPath = "companyinformation";
        public const string CompanyInformationRoot = "CompanyInformation";
        public const string CompanySettingsPath = "settings/company";
        public const string CompanySettingsRoot = "CompanySettings";
        public const string FinancialYearsPath = "financialyears";
        public const string FinancialYearsListRoot = "FinancialYears";
        public const string TermsOfPaymentPath = "termsofpayments";
        public const string TermsOfPaymentListRoot = "TermsOfPayments";
        public const string ModesOfPaymentPath = "modesofpayments";
        public const string ModesOfPaymentListRoot = "ModesOfPayments";
        public const string CurrenciesPath = "currencies";
        public const string CurrenciesListRoot = "Currencies";
        public const string UnitsPath = "units";
        public const string UnitsListRoot = "Units";
        public const string UnitRoot = "Unit";
        public const string PrintTemplatesPath = "printtemplates";
        public const string PrintTemplatesListRoot = "PrintTemplates";
        public const string PrintTemplateTypeInvoice = "invoice";
        public const string PreDefinedAccountsPath = "predefinedaccounts";
        public const string PreDefinedAccountsListRoot = "PreDefinedAccounts";
        public const string CustomersPath = "customers";
        public const string CustomerRoot = "Customer";
        public const string CustomerCreateRoot = "Customer";
        public const string CustomersListRoot = "Customers";
        public const string ArticlesPath = "articles";
        public const string ArticleRoot = "Article";
        public const string ArticleCreateRoot = "Article";
        public const string InvoicesPath = "invoices";
        public const string InvoiceRoot = "Invoice";
        public const string InvoiceCreateRoot = "Invoice";
        public const string InvoiceListRoot = "Invoices";
        public const string InvoicePdfPath = "/print";
        public const string InvoicePaymentsPath = "invoicepayments";
        public const string InvoicePaymentCreateRoot = "InvoicePayment";
        public const string InvoicePaymentListRoot = "InvoicePayments";
        public const string OrdersPath = "orders";
        public const string OrderRoot = "Order";
        public const string OrderCreateRoot = "Order";
        public const string OrderListRoot = "Orders";
        public const string OrderPdfPath = "/print";

        /// <summary>
        /// The Fortnox invoice type, article types and customer types
        /// </summary>
        public const string FortnoxInvoiceTypeStandard = "INVOICE";
        public const string ArticleTypeStock = "STOCK";
        public const string ArticleTypeService = "SERVICE";
        public const string CustomerTypePrivate = "PRIVATE";
        public const string CustomerTypeCompany = "COMPANY";

        /// <summary>
        /// The unit of invoice rows when the settings name none (the plugin's install default)
        /// </summary>
        public const string DefaultUnit = "st";

        /// <summary>
        /// The prefix of collective customer numbers when the settings name none (the collective customer code's fallback)
        /// </summary>
        public const string DefaultCollectiveCustomerNumberPrefix = "CO";

        /// <summary>
        /// The separator of the payment method system names in the ExcludedPaymentMethods setting (its readers split on it)
        /// </summary>
        public const char ExcludedPaymentMethodsSeparator = ',';

        /// <summary>
        /// The tags of the remarks and comments templates; the quantity tag has no value on a document and is left as the placeholder
        /// </summary>
        public const string TagOrderNumber = "{order_number}";
        public const string TagOrderId = "{order_id}";
        public const string TagDate = "{order_date}";
        public const string TagPaid = "{paid_date}";
        public const string TagShop = "{store}";
        public const string TagShipping = "{shipping_method}";
        public const string TagEmail = "{email}";
        public const string TagName = "{customer_name}";
        public const string TagPaymentReference = "{payment_reference}";
        public const string TagPaymentDays = "{payment_days}";
        public const string TagQuantity = "{quantity}";
        public const string TagPaymentMethod = "{payment_method}";
        public const string QuantityPlaceholder = "";

        /// <summary>
        /// The address of the licence server; only the host's configuration ("Fortnox:LicenceServerUrl") gives
        /// it, and without it registration and trial renewal fail
        /// </summary>
        public static string LicenceServerUrl { get; set; }

        /// <summary>
        /// The path of the OAuth callback (the settings controller's OAuthCallback action) under the store URL
        /// </summary>
        public const string AuthorizationPath = "Admin/FortnoxIntegrationSettings/OAuthCallback";

        /// <summary>
        /// The path of the configuration page (the settings controller's Configure action) under the store URL
        /// </summary>
        public const string ReconnectPath = "Admin/FortnoxIntegrationSettings/Configure";

        /// <summary>
        /// The length of the trial period, in days, counted from the plugin's first use
        /// </summary>
        public const int TrialPeriodDays = 30;

        /// <summary>
        /// The timeout of licence server requests, in seconds
        /// </summary>
        public const int LicenceRequestTimeoutSeconds = 15;
    }
}
