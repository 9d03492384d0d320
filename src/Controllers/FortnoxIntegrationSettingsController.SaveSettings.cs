/*
 * Applies the admin configuration form to the plugin settings for the active store scope and
 * reports whether the API credentials changed. Every model value is trimmed, clamped or defaulted
 * onto one loaded settings object, and then each property is written through the setting service
 * with cache clearing deferred. One cache flush follows the writes. The method then decides
 * whether the credential change applies to the scope being edited, and resets the connection when
 * a refresh token is held. The caller gets that decision as the return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers;

public partial class FortnoxIntegrationSettingsController : BaseAdminController
{
    /// <summary>
    /// Returns true only when the client id or secret changed in a way that takes effect for
    /// storeScope, where 0 is the all-stores scope; the stored connection may already have been
    /// reset by then.
    /// </summary>
    protected async Task<bool> SaveSettingAsync(int storeScope, ConfigurationModel model)
    {
        // The loaded object is both the comparison baseline for the credential checks below and
        // the carrier for every value that is saved.
        FortnoxIntegrationSettings settings = await _stateService.LoadSettingsAsync(storeScope);
        settings.Enabled = model.Enabled;
        // Null and whitespace-only ids both become empty, so clearing the field is stored as an
        // empty string and not as null.
        string clientId = model.ClientId?.Trim() ?? string.Empty;
        // Both sides are trimmed before comparing, so " abc " against a stored "abc" does not
        // count as a change.
        bool clientIdChanged = clientId != (settings.ClientId?.Trim() ?? string.Empty);
        // A blank secret field never counts as a change, because the form leaves the secret empty
        // when it is not being replaced. A typed secret counts only if its trimmed text differs
        // from the decrypted stored value.
        bool clientSecretChanged = !string.IsNullOrWhiteSpace(model.ClientSecret) && model.ClientSecret.Trim() != _fortnoxIntegrationService.DecryptSecret(settings.ClientSecret);
        settings.ClientId = clientId;
        // With a blank field the previously encrypted secret stays on the settings object and is
        // written back unchanged.
        if (!string.IsNullOrWhiteSpace(model.ClientSecret))
        {
            settings.ClientSecret = _fortnoxIntegrationService.EncryptSecret(model.ClientSecret);
        }
        // An empty scopes field falls back to the default scope list, so the stored value is never
        // blank before normalization.
        settings.Scopes = FortnoxHttpClient.NormalizeScopes(string.IsNullOrWhiteSpace(model.Scopes) ? FortnoxIntegrationDefaults.DefaultScopes : model.Scopes);
        settings.UseServiceAccount = model.UseServiceAccount;
        settings.UsePkce = model.UsePkce;
        settings.DocumentType = ToEnumOrDefault(model.DocumentTypeId, DocumentType.Invoice);
        settings.ExportTrigger = ToEnumOrDefault(model.ExportTriggerId, ExportTrigger.OrderPaid);
        settings.ExportFromDateUtc = model.ExportFromDateUtc;
        // Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
        // first spelling. For example, "Payments.Manual", " payments.manual " and "" become the
        // single entry "Payments.Manual".
        settings.ExcludedPaymentMethods = string.Join(FortnoxIntegrationDefaults.ExcludedPaymentMethodsSeparator, (from systemName in model.SelectedExcludedPaymentMethods ?? new List<string>()
                                       where !string.IsNullOrWhiteSpace(systemName)
                                       select systemName.Trim()).Distinct(StringComparer.InvariantCultureIgnoreCase));
        settings.SkipZeroTotalOrders = model.SkipZeroTotalOrders;
        // Keeps the retry limit in 1..100: 0 is stored as 1 and 250 as 100.
        settings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);
        settings.BookkeepInvoices = model.BookkeepInvoices;
        settings.CreateInvoiceFromOrder = model.CreateInvoiceFromOrder;
        settings.InvoiceDateSource = ToEnumOrDefault(model.InvoiceDateSourceId, InvoiceDateSource.ExportDate);
        settings.DeliveryDateSource = ToEnumOrDefault(model.DeliveryDateSourceId, DeliveryDateSource.ShippedDate);
        settings.SalesType = ToEnumOrDefault(model.SalesTypeId, SalesType.Goods);
        settings.TaxMode = ToEnumOrDefault(model.TaxModeId, TaxMode.Auto);
        settings.DocumentLanguage = ToEnumOrDefault(model.DocumentLanguageId, DocumentLanguage.Swedish);
        settings.PrintTemplate = model.PrintTemplate?.Trim() ?? string.Empty;
        settings.TermsOfPaymentPaid = model.TermsOfPaymentPaid?.Trim() ?? string.Empty;
        settings.TermsOfPaymentUnpaid = model.TermsOfPaymentUnpaid?.Trim() ?? string.Empty;
        // Payment terms are limited to 0..365 days, so -5 becomes 0 and 400 becomes 365.
        settings.PaymentTermDays = Math.Clamp(model.PaymentTermDays, 0, 365);
        // EnsureMaximumLength cuts the trimmed text down to the configured maximum, so text that
        // is too long is stored shortened and not rejected.
        settings.OurReference = CommonHelper.EnsureMaximumLength(model.OurReference?.Trim() ?? string.Empty, FortnoxIntegrationDefaults.MaxOurReferenceLength);
        settings.InvoiceRemarksPaid = CommonHelper.EnsureMaximumLength(model.InvoiceRemarksPaid?.Trim() ?? string.Empty, FortnoxIntegrationDefaults.MaxRemarksLength);
        settings.InvoiceRemarksUnpaid = CommonHelper.EnsureMaximumLength(model.InvoiceRemarksUnpaid?.Trim() ?? string.Empty, FortnoxIntegrationDefaults.MaxRemarksLength);
        // Comments are capped at 1024 characters.
        settings.InvoiceComments = CommonHelper.EnsureMaximumLength(model.InvoiceComments?.Trim() ?? string.Empty, 1024);
        // A blank unit falls back to the default unit, and the result is cut to the maximum unit
        // length.
        settings.UnitCode = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(model.UnitCode) ? FortnoxIntegrationDefaults.DefaultUnit : model.UnitCode.Trim(), FortnoxIntegrationDefaults.MaxUnitLength);
        settings.CustomerMode = ToEnumOrDefault(model.CustomerModeId, CustomerMode.CollectiveCustomer);
        // This prefix is never stored blank; an empty field restores the default prefix. The
        // per-customer prefix on the next line may be empty.
        settings.CollectiveCustomerNumberPrefix = (string.IsNullOrWhiteSpace(model.CollectiveCustomerNumberPrefix) ? FortnoxIntegrationDefaults.DefaultCollectiveCustomerNumberPrefix : model.CollectiveCustomerNumberPrefix.Trim());
        settings.CustomerNumberPrefix = model.CustomerNumberPrefix?.Trim() ?? string.Empty;
        settings.UseCompanyAsCustomer = model.UseCompanyAsCustomer;
        settings.ItemSyncMode = ToEnumOrDefault(model.ItemSyncModeId, ItemSyncMode.CustomLines);
        settings.ProductKey = ToEnumOrDefault(model.ProductKeyId, ProductKey.Sku);
        settings.UseOss = model.UseOss;
        // Account numbers below zero are stored as 0 on this and the following account lines.
        settings.SalesAccount25 = Math.Max(0, model.SalesAccount25);
        settings.SalesAccount12 = Math.Max(0, model.SalesAccount12);
        settings.SalesAccount6 = Math.Max(0, model.SalesAccount6);
        settings.SalesAccount0 = Math.Max(0, model.SalesAccount0);
        settings.SalesAccountEuReverse = Math.Max(0, model.SalesAccountEuReverse);
        settings.SalesAccountExport = Math.Max(0, model.SalesAccountExport);
        settings.RoundingAccount = Math.Max(0, model.RoundingAccount);
        settings.RegisterPayments = model.RegisterPayments;
        settings.BookkeepPayments = model.BookkeepPayments;
        settings.DefaultModeOfPayment = model.DefaultModeOfPayment?.Trim() ?? string.Empty;
        // Rebuilds the mapping text one entry per line, with entries trimmed and empty lines
        // dropped. For example, "A=1\r\n\r\n B=2 " becomes "A=1", a newline, then "B=2".
        settings.PaymentModeMappings = string.Join(Environment.NewLine, (model.PaymentModeMappings ?? string.Empty).Split(new char[2] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        settings.MarkOrdersPaid = model.MarkOrdersPaid;
        settings.SyncRefunds = model.SyncRefunds;
        settings.VoidCancelledOrders = model.VoidCancelledOrders;
        settings.AddInvoiceToOrderNotes = model.AddInvoiceToOrderNotes;
        settings.InvoiceEmailMode = ToEnumOrDefault(model.InvoiceEmailModeId, InvoiceEmailMode.None);
        settings.MarkInvoiceSentInFortnox = model.MarkInvoiceSentInFortnox;
        settings.LogMode = ToEnumOrDefault(model.LogModeId, IntegrationLogMode.All);
        settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;
        // These three properties are saved without a store id, so they are shared by all stores
        // whatever scope is being edited.
        await _settingService.SaveSettingAsync(settings, (FortnoxIntegrationSettings x) => x.LogRetentionDays, clearCache: false);
        await _settingService.SaveSettingAsync(settings, (FortnoxIntegrationSettings x) => x.showDebugInfo, clearCache: false);
        await _settingService.SaveSettingAsync(settings, (FortnoxIntegrationSettings x) => x.SerialNumber, clearCache: false);
        // In a store scope, a property whose override box is unchecked has its store-specific
        // value removed rather than saved. In the all-stores scope it is always saved as the
        // default value.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.Enabled, model.Enabled_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.ClientId, model.ClientId_OverrideForStore, storeScope, clearCache: false);
        // The secret is also kept for the store when it was changed in a store scope, even with
        // the override box unchecked. Without this, the new secret would be discarded for that
        // store.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.ClientSecret, model.ClientSecret_OverrideForStore || (storeScope > 0 && clientSecretChanged), storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.Scopes, model.Scopes_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.UseServiceAccount, model.UseServiceAccount_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.UsePkce, model.UsePkce_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.DocumentType, model.DocumentTypeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.ExcludedPaymentMethods, model.ExcludedPaymentMethods_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SkipZeroTotalOrders, model.SkipZeroTotalOrders_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.BookkeepInvoices, model.BookkeepInvoices_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.CreateInvoiceFromOrder, model.CreateInvoiceFromOrder_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.DeliveryDateSource, model.DeliveryDateSourceId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SalesType, model.SalesTypeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.TaxMode, model.TaxModeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.DocumentLanguage, model.DocumentLanguageId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.PrintTemplate, model.PrintTemplate_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.TermsOfPaymentPaid, model.TermsOfPaymentPaid_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.TermsOfPaymentUnpaid, model.TermsOfPaymentUnpaid_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.PaymentTermDays, model.PaymentTermDays_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.OurReference, model.OurReference_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.InvoiceRemarksPaid, model.InvoiceRemarksPaid_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.InvoiceRemarksUnpaid, model.InvoiceRemarksUnpaid_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.InvoiceComments, model.InvoiceComments_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.UnitCode, model.UnitCode_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.CustomerMode, model.CustomerModeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.CollectiveCustomerNumberPrefix, model.CollectiveCustomerNumberPrefix_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.CustomerNumberPrefix, model.CustomerNumberPrefix_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.UseCompanyAsCustomer, model.UseCompanyAsCustomer_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.ItemSyncMode, model.ItemSyncModeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.ProductKey, model.ProductKeyId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.UseOss, model.UseOss_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SalesAccount25, model.SalesAccount25_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SalesAccount12, model.SalesAccount12_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SalesAccount6, model.SalesAccount6_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SalesAccount0, model.SalesAccount0_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SalesAccountEuReverse, model.SalesAccountEuReverse_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SalesAccountExport, model.SalesAccountExport_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.RoundingAccount, model.RoundingAccount_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.RegisterPayments, model.RegisterPayments_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.BookkeepPayments, model.BookkeepPayments_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.DefaultModeOfPayment, model.DefaultModeOfPayment_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.PaymentModeMappings, model.PaymentModeMappings_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.MarkOrdersPaid, model.MarkOrdersPaid_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.AddInvoiceToOrderNotes, model.AddInvoiceToOrderNotes_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.InvoiceEmailMode, model.InvoiceEmailModeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.MarkInvoiceSentInFortnox, model.MarkInvoiceSentInFortnox_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, (FortnoxIntegrationSettings x) => x.LogMode, model.LogModeId_OverrideForStore, storeScope, clearCache: false);
        // Every save above passes clearCache: false, so the settings cache is flushed once here.
        // Without it, the old values could keep being served.
        await _settingService.ClearCacheAsync();
        // The cached dictionary of all settings is removed as well, so readers of that dictionary
        // see the new values.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        bool appliesToScope;
        // The all-stores scope always counts. In a store scope, a new client id counts only if it
        // was saved for the store through its override box.
        if (storeScope == 0 || (clientIdChanged && model.ClientId_OverrideForStore))
        {
            appliesToScope = true;
        }
        else if (clientSecretChanged)
        {
            // A changed secret counts when its box is checked or when a store is being edited,
            // matching the save condition used for the secret above.
            appliesToScope = model.ClientSecret_OverrideForStore || storeScope > 0;
        }
        else
        {
            // For example, editing store 3 with a new client id but the box unchecked lands here:
            // the id was removed for the store, not saved, so nothing changed for it.
            appliesToScope = false;
        }
        bool credentialsChanged = (clientIdChanged || clientSecretChanged) && appliesToScope;
        // The reset is skipped when no refresh token is stored, since there is no existing
        // connection to discard. The token is read from the settings loaded at the start.
        if (credentialsChanged && !string.IsNullOrWhiteSpace(settings.RefreshToken))
        {
            await _fortnoxIntegrationService.ResetConnectionAsync(storeScope);
        }
        return credentialsChanged;
    }
}
