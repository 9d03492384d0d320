/*
 * Carries every value the accounting-integration settings page shows and posts back, as one flat
 * ASP.NET Core MVC view model built on nopCommerce's base model. Most editable settings come in
 * pairs: the value itself and a bool _OverrideForStore flag. Under nopCommerce's multi-store
 * convention, that flag marks whether the value is kept for the store chosen by
 * ActiveStoreScopeConfiguration instead of being inherited from the all-stores setting. Choice
 * settings hold an int or string id beside an Available list of SelectListItem that supplies the
 * dropdown's options. Connection, company and licence fields carry no override flag and only
 * report state to the page, and the constructor leaves every list empty so the page can render
 * before any options are loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models
{
    /// <summary>
    /// As a record it gets value equality, but the list properties compare by reference, so two
    /// models holding equal but separately built lists are not equal.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// Every list starts as an empty collection, so a view or binder can enumerate it without a
        /// null check. Options must be added after construction; a list left untouched renders as a
        /// select with no choices.
        /// </summary>
        public ConfigurationModel()
        {
            SetupWarnings = [];
            AvailableDocumentTypes = [];
            AvailableExportTriggers = [];
            AvailableInvoiceDateSources = [];
            AvailableDeliveryDateSources = [];
            AvailableSalesTypes = [];
            AvailableTaxModes = [];
            AvailableDocumentLanguages = [];
            AvailablePrintTemplates = [];
            AvailableTermsOfPayments = [];
            AvailableModesOfPayments = [];
            AvailablePaymentMethods = [];
            SelectedExcludedPaymentMethods = [];
            AvailableCustomerModes = [];
            AvailableItemSyncModes = [];
            AvailableProductKeys = [];
            AvailableInvoiceEmailModes = [];
            AvailableLogModes = [];
        }

        /// <summary>
        /// By nopCommerce convention, 0 means the values apply to all stores and any other number
        /// is the id of the store being edited. The _OverrideForStore flags only carry meaning when
        /// this is non-zero.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag in this model pairs with the setting above it. When a store
        /// is selected and the flag is true, the value belongs to that store. When the flag is
        /// false, the store falls back to the all-stores value.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        /// <summary>
        /// NoTrim keeps the secret exactly as typed, so leading or trailing spaces survive
        /// nopCommerce's trimming model binder. DataType.Password makes the default editor render a
        /// masked input.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.ClientSecret")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.Scopes")]
        public string Scopes { get; set; }
        public bool Scopes_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.UseServiceAccount")]
        public bool UseServiceAccount { get; set; }
        public bool UseServiceAccount_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.UsePkce")]
        public bool UsePkce { get; set; }
        public bool UsePkce_OverrideForStore { get; set; }     

        /// <summary>
        /// From here through RefreshTokenIssuedOn the properties have no override flag, and apart
        /// from RedirectUri none has a display name. They are read-outs describing the current
        /// connection, not per-store settings.
        /// </summary>
        public bool HasCredentials { get; set; }
        /// <summary>
        /// Kept as a bool separate from ClientSecret, so the page can report that a secret exists
        /// without relying on the secret's text.
        /// </summary>
        public bool HasClientSecret { get; set; }
        public bool IsConnected { get; set; }
        public bool NeedsReauthorization { get; set; }
        /// <summary>
        /// ConnectionError and the company details are nullable, so the view has to cope with any
        /// of them being absent.
        /// </summary>
        public string? ConnectionError { get; set; }
        public string? CompanyName { get; set; }
        public string? OrganizationNumber { get; set; }
        /// <summary>
        /// Unlike the nullable fields around it, this int defaults to 0 when never assigned, so an
        /// unset number looks the same as a stored 0.
        /// </summary>
        public int DatabaseNumber { get; set; }
        public string? AccountingMethod { get; set; }
        public string? CompanyVatNumber { get; set; }
        public string? GrantedScopes { get; set; }
        /// <summary>
        /// Both token times are nullable, so null stands for an unknown time. The DateTime type
        /// alone does not fix whether the value is UTC or local; that depends on whoever assigns
        /// it.
        /// </summary>
        public DateTime? AccessTokenExpiresOn { get; set; }
        public DateTime? RefreshTokenIssuedOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Connection.RedirectUri")]
        public string? RedirectUri { get; set; }

        /// <summary>
        /// Plain strings, one per warning. Thanks to the constructor, having no warnings means an
        /// empty list rather than null.
        /// </summary>
        public IList<string> SetupWarnings { get; set; }
        /// <summary>
        /// A single nullable message, separate from SetupWarnings, so the page can show it apart
        /// from the warnings list.
        /// </summary>
        public string? ListsError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.DocumentType")]
        public int DocumentTypeId { get; set; }
        public bool DocumentTypeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDocumentTypes { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.ExportTrigger")]
        public int ExportTriggerId { get; set; }
        public bool ExportTriggerId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableExportTriggers { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.ExportFromDateUtc")]
        [UIHint("DateTime")]
        public DateTime ExportFromDateUtc { get; set; }
        public bool ExportFromDateUtc_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.ExcludedPaymentMethods")]
        public IList<string> SelectedExcludedPaymentMethods { get; set; }
        public bool ExcludedPaymentMethods_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePaymentMethods { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SkipZeroTotalOrders")]
        public bool SkipZeroTotalOrders { get; set; }
        public bool SkipZeroTotalOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.MaxUploadAttempts")]
        public int MaxUploadAttempts { get; set; }
        public bool MaxUploadAttempts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.BookkeepInvoices")]
        public bool BookkeepInvoices { get; set; }
        public bool BookkeepInvoices_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.CreateInvoiceFromOrder")]
        public bool CreateInvoiceFromOrder { get; set; }
        public bool CreateInvoiceFromOrder_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.InvoiceDateSource")]
        public int InvoiceDateSourceId { get; set; }
        public bool InvoiceDateSourceId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableInvoiceDateSources { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.DeliveryDateSource")]
        public int DeliveryDateSourceId { get; set; }
        public bool DeliveryDateSourceId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDeliveryDateSources { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SalesType")]
        public int SalesTypeId { get; set; }
        public bool SalesTypeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableSalesTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.TaxMode")]
        public int TaxModeId { get; set; }
        public bool TaxModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTaxModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.DocumentLanguage")]
        public int DocumentLanguageId { get; set; }
        public bool DocumentLanguageId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDocumentLanguages { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.PrintTemplate")]
        public string PrintTemplate { get; set; }
        public bool PrintTemplate_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePrintTemplates { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.TermsOfPaymentPaid")]
        public string TermsOfPaymentPaid { get; set; }
        public bool TermsOfPaymentPaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.TermsOfPaymentUnpaid")]
        public string TermsOfPaymentUnpaid { get; set; }
        public bool TermsOfPaymentUnpaid_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTermsOfPayments { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.PaymentTermDays")]
        public int PaymentTermDays { get; set; }
        public bool PaymentTermDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.OurReference")]
        public string OurReference { get; set; }
        public bool OurReference_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.InvoiceRemarksPaid")]
        public string InvoiceRemarksPaid { get; set; }
        public bool InvoiceRemarksPaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.InvoiceRemarksUnpaid")]
        public string InvoiceRemarksUnpaid { get; set; }
        public bool InvoiceRemarksUnpaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.InvoiceComments")]
        public string InvoiceComments { get; set; }
        public bool InvoiceComments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.UnitCode")]
        public string UnitCode { get; set; }
        public bool UnitCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.CustomerMode")]
        public int CustomerModeId { get; set; }
        public bool CustomerModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableCustomerModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.CollectiveCustomerNumberPrefix")]
        public string CollectiveCustomerNumberPrefix { get; set; }
        public bool CollectiveCustomerNumberPrefix_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.CustomerNumberPrefix")]
        public string CustomerNumberPrefix { get; set; }
        public bool CustomerNumberPrefix_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.UseCompanyAsCustomer")]
        public bool UseCompanyAsCustomer { get; set; }
        public bool UseCompanyAsCustomer_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.ItemSyncMode")]
        public int ItemSyncModeId { get; set; }
        public bool ItemSyncModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableItemSyncModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.ProductKey")]
        public int ProductKeyId { get; set; }
        public bool ProductKeyId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableProductKeys { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.UseOss")]
        public bool UseOss { get; set; }
        public bool UseOss_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SalesAccount25")]
        public int SalesAccount25 { get; set; }
        public bool SalesAccount25_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SalesAccount12")]
        public int SalesAccount12 { get; set; }
        public bool SalesAccount12_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SalesAccount6")]
        public int SalesAccount6 { get; set; }
        public bool SalesAccount6_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SalesAccount0")]
        public int SalesAccount0 { get; set; }
        public bool SalesAccount0_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SalesAccountEuReverse")]
        public int SalesAccountEuReverse { get; set; }
        public bool SalesAccountEuReverse_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SalesAccountExport")]
        public int SalesAccountExport { get; set; }
        public bool SalesAccountExport_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.RoundingAccount")]
        public int RoundingAccount { get; set; }
        public bool RoundingAccount_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.RegisterPayments")]
        public bool RegisterPayments { get; set; }
        public bool RegisterPayments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.BookkeepPayments")]
        public bool BookkeepPayments { get; set; }
        public bool BookkeepPayments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.DefaultModeOfPayment")]
        public string DefaultModeOfPayment { get; set; }
        public bool DefaultModeOfPayment_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableModesOfPayments { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.PaymentModeMappings")]
        public string PaymentModeMappings { get; set; }
        public bool PaymentModeMappings_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.MarkOrdersPaid")]
        public bool MarkOrdersPaid { get; set; }
        public bool MarkOrdersPaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SyncRefunds")]
        public bool SyncRefunds { get; set; }
        public bool SyncRefunds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.VoidCancelledOrders")]
        public bool VoidCancelledOrders { get; set; }
        public bool VoidCancelledOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.AddInvoiceToOrderNotes")]
        public bool AddInvoiceToOrderNotes { get; set; }
        public bool AddInvoiceToOrderNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.InvoiceEmailMode")]
        public int InvoiceEmailModeId { get; set; }
        public bool InvoiceEmailModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableInvoiceEmailModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.MarkInvoiceSentInFortnox")]
        public bool MarkInvoiceSentInFortnox { get; set; }
        public bool MarkInvoiceSentInFortnox_OverrideForStore { get; set; }

        /// <summary>
        /// Has no display name and no override flag, so it is a single value for every store scope,
        /// carried alongside the e-mail settings.
        /// </summary>
        public int MessageTemplateId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.LogMode")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLogModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Fields.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// The licence read-outs have no display names or override flags. TrialPeriodEnd is a
        /// string, so any date formatting happens before it is assigned and the view shows it as
        /// given.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }
        public string TrialPeriodEnd { get; set; }
    }
}
