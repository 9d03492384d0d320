/*
 * Builds the configuration page model for one store scope. Settings for the scope come from the
 * state service, while the log retention, debug and serial fields always come from the global
 * settings. The model copies each setting, converts the token times to the user's time or leaves
 * them null, adds setup warnings and a select list for each enum setting, and fills the print
 * template, terms of payment and mode of payment lists from Fortnox only when the connection
 * works. Saved values are then passed to AddMissingOption, empty options are put first, fetch
 * errors are joined into one message, and for a store scope the per-field override flags are read.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers;

public partial class FortnoxIntegrationSettingsController : BaseAdminController
{
    /// <summary>
    /// A storeScope of 0 or below selects the shared configuration; store is used here only to
    /// build the redirect URI shown on the page.
    /// </summary>
    protected virtual async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope, Store store)
    {
        // Settings for the chosen scope; every model field below takes its value from this object
        // except three.
        var settings = await _stateService.LoadSettingsAsync(storeScope);

        // For a store scope, the global settings are loaded separately, so LogRetentionDays,
        // showDebugInfo and SerialNumber show their global values whatever scope is chosen. These
        // three also get no override flags below.
        var globalSettings = storeScope <= 0 ?
            settings :
            await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>();
        // The none text heads the print template and terms lists, while the modes of payment list
        // uses its own empty-option text.
        var noneText = await _localizationService.GetResourceAsync("Plugins.MelveVo.Fortnox.Admin.NoneValue");
        var noListsOptionText = await _localizationService.GetResourceAsync("Plugins.MelveVo.Fortnox.Admin.NoListsOption");
        // Computed once and reused for the setup warnings, the reauthorization flag and the
        // decision to load the Fortnox lists.
        var connected = _fortnoxIntegrationService.IsConnected(settings);

        // Most values are copied as they are, and enum settings are stored as int ids for the
        // dropdowns. Blank Scopes fall back to the default scopes, NeedsReauthorization is true
        // when connected with a connection error stored, and the client secret is reduced to
        // HasClientSecret. ExcludedPaymentMethods is split on its separator with entries trimmed
        // and empty ones dropped, so a stored value holding ' A ', an empty entry and 'B' yields A
        // and B. MessageTemplateId is the id of the first invoice email template with that name,
        // or 0 when there is none.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            ClientId = settings.ClientId,
            Scopes = string.IsNullOrWhiteSpace(settings.Scopes) ? FortnoxIntegrationDefaults.DefaultScopes : settings.Scopes,
            UseServiceAccount = settings.UseServiceAccount,
            UsePkce = settings.UsePkce,
            HasCredentials = _fortnoxIntegrationService.HasCredentials(settings),
            HasClientSecret = !string.IsNullOrWhiteSpace(settings.ClientSecret),
            IsConnected = connected,
            NeedsReauthorization = connected && !string.IsNullOrWhiteSpace(settings.ConnectionError),
            ConnectionError = settings.ConnectionError,
            CompanyName = settings.CompanyName,
            OrganizationNumber = settings.OrganizationNumber,
            DatabaseNumber = settings.DatabaseNumber,
            AccountingMethod = settings.AccountingMethod,
            CompanyVatNumber = settings.CompanyVatNumber,
            GrantedScopes = settings.GrantedScopes,
            AccessTokenExpiresOn = settings.AccessTokenExpiresOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.AccessTokenExpiresOnUtc.Value, DateTimeKind.Utc)
                : null,
            RefreshTokenIssuedOn = settings.RefreshTokenIssuedOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.RefreshTokenIssuedOnUtc.Value, DateTimeKind.Utc)
                : null,
            RedirectUri = _fortnoxIntegrationService.GetRedirectUri(store),
            SetupWarnings = await BuildConnectionStatusWarningsAsync(settings, connected, storeScope),
            DocumentTypeId = (int)settings.DocumentType,
            ExportTriggerId = (int)settings.ExportTrigger,
            ExportFromDateUtc = settings.ExportFromDateUtc,
            SelectedExcludedPaymentMethods = (settings.ExcludedPaymentMethods ?? string.Empty)
                .Split(FortnoxIntegrationDefaults.ExcludedPaymentMethodsSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList(),
            SkipZeroTotalOrders = settings.SkipZeroTotalOrders,
            MaxUploadAttempts = settings.MaxUploadAttempts,
            BookkeepInvoices = settings.BookkeepInvoices,
            CreateInvoiceFromOrder = settings.CreateInvoiceFromOrder,
            InvoiceDateSourceId = (int)settings.InvoiceDateSource,
            DeliveryDateSourceId = (int)settings.DeliveryDateSource,
            SalesTypeId = (int)settings.SalesType,
            TaxModeId = (int)settings.TaxMode,
            DocumentLanguageId = (int)settings.DocumentLanguage,
            PrintTemplate = settings.PrintTemplate,
            TermsOfPaymentPaid = settings.TermsOfPaymentPaid,
            TermsOfPaymentUnpaid = settings.TermsOfPaymentUnpaid,
            PaymentTermDays = settings.PaymentTermDays,
            OurReference = settings.OurReference,
            InvoiceRemarksPaid = settings.InvoiceRemarksPaid,
            InvoiceRemarksUnpaid = settings.InvoiceRemarksUnpaid,
            InvoiceComments = settings.InvoiceComments,
            UnitCode = settings.UnitCode,
            CustomerModeId = (int)settings.CustomerMode,
            CollectiveCustomerNumberPrefix = settings.CollectiveCustomerNumberPrefix,
            CustomerNumberPrefix = settings.CustomerNumberPrefix,
            UseCompanyAsCustomer = settings.UseCompanyAsCustomer,
            ItemSyncModeId = (int)settings.ItemSyncMode,
            ProductKeyId = (int)settings.ProductKey,
            UseOss = settings.UseOss,
            SalesAccount25 = settings.SalesAccount25,
            SalesAccount12 = settings.SalesAccount12,
            SalesAccount6 = settings.SalesAccount6,
            SalesAccount0 = settings.SalesAccount0,
            SalesAccountEuReverse = settings.SalesAccountEuReverse,
            SalesAccountExport = settings.SalesAccountExport,
            RoundingAccount = settings.RoundingAccount,
            RegisterPayments = settings.RegisterPayments,
            BookkeepPayments = settings.BookkeepPayments,
            DefaultModeOfPayment = settings.DefaultModeOfPayment,
            PaymentModeMappings = settings.PaymentModeMappings,
            MarkOrdersPaid = settings.MarkOrdersPaid,
            SyncRefunds = settings.SyncRefunds,
            VoidCancelledOrders = settings.VoidCancelledOrders,
            AddInvoiceToOrderNotes = settings.AddInvoiceToOrderNotes,
            InvoiceEmailModeId = (int)settings.InvoiceEmailMode,
            MarkInvoiceSentInFortnox = settings.MarkInvoiceSentInFortnox,
            MessageTemplateId = (await _messageTemplateService.GetMessageTemplatesByNameAsync(FortnoxIntegrationDefaults.InvoiceEmailTemplateName)).FirstOrDefault()?.Id ?? 0,
            LogRetentionDays = globalSettings.LogRetentionDays,
            showDebugInfo = globalSettings.showDebugInfo,
            SerialNumber = globalSettings.SerialNumber,
            LogModeId = (int)settings.LogMode,
            LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync(),
            StoreUrl = await _testDataPlugin.GetStoreUrlAsync(),
            TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd()
        };

        // Each enum setting gets its own select list, built by the same helper from the current
        // value.
        model.AvailableDocumentTypes = await PrepareEnumSelectListAsync(settings.DocumentType);
        model.AvailableExportTriggers = await PrepareEnumSelectListAsync(settings.ExportTrigger);
        model.AvailableInvoiceDateSources = await PrepareEnumSelectListAsync(settings.InvoiceDateSource);
        model.AvailableDeliveryDateSources = await PrepareEnumSelectListAsync(settings.DeliveryDateSource);
        model.AvailableSalesTypes = await PrepareEnumSelectListAsync(settings.SalesType);
        model.AvailableTaxModes = await PrepareEnumSelectListAsync(settings.TaxMode);
        model.AvailableDocumentLanguages = await PrepareEnumSelectListAsync(settings.DocumentLanguage);
        model.AvailableCustomerModes = await PrepareEnumSelectListAsync(settings.CustomerMode);
        model.AvailableItemSyncModes = await PrepareEnumSelectListAsync(settings.ItemSyncMode);
        model.AvailableProductKeys = await PrepareEnumSelectListAsync(settings.ProductKey);
        model.AvailableInvoiceEmailModes = await PrepareEnumSelectListAsync(settings.InvoiceEmailMode);
        model.AvailableLogModes = await PrepareEnumSelectListAsync(settings.LogMode);

        // Collects the error text of each failed list fetch so that one message can report all of
        // them.
        var listErrors = new List<string>();

        // Lists are fetched only with a live connection and no stored connection error; otherwise
        // they are not filled from Fortnox here.
        if (connected && string.IsNullOrWhiteSpace(settings.ConnectionError))
        {
            // Each fetch returns a list and an error, and the returned list is filtered and used
            // whether or not an error came with it.
            var (printTemplates, printTemplatesError) = await _fortnoxIntegrationService.GetPrintTemplatesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(printTemplatesError))
                listErrors.Add(printTemplatesError);
            // Templates without a code are dropped. The rest are sorted by name and labelled 'Name
            // (code)', or just the code when the name is blank, with the code as the value.
            model.AvailablePrintTemplates = printTemplates
                .Where(template => !string.IsNullOrWhiteSpace(template.Template))
                .OrderBy(template => template.Name)
                .Select(template => new SelectListItem(
                    string.IsNullOrWhiteSpace(template.Name) ? template.Template : $"{template.Name} ({template.Template})",
                    template.Template))
                .ToList();

            var (termsOfPayments, termsOfPaymentsError) = await _fortnoxIntegrationService.GetTermsOfPaymentsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(termsOfPaymentsError))
                listErrors.Add(termsOfPaymentsError);
            // Terms without a code are dropped and the rest are sorted by code. Code T1 with
            // description D shows as 'T1 - D', and with no description it shows as T1.
            model.AvailableTermsOfPayments = termsOfPayments
                .Where(terms => !string.IsNullOrWhiteSpace(terms.Code))
                .OrderBy(terms => terms.Code)
                .Select(terms => new SelectListItem(
                    string.IsNullOrWhiteSpace(terms.Description) ? terms.Code : $"{terms.Code} - {terms.Description}",
                    terms.Code))
                .ToList();

            var (modesOfPayments, modesOfPaymentsError) = await _fortnoxIntegrationService.GetModesOfPaymentsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(modesOfPaymentsError))
                listErrors.Add(modesOfPaymentsError);
            // The label is the code and the description, plus the account in parentheses when the
            // account number is above 0. Code K, description Card and account 1930 give 'K - Card
            // (1930)', while account 0 gives 'K - Card'.
            model.AvailableModesOfPayments = modesOfPayments
                .Where(mode => !string.IsNullOrWhiteSpace(mode.Code))
                .OrderBy(mode => mode.Code)
                .Select(mode => new SelectListItem(
                    mode.Code + " - " + mode.Description + (mode.AccountNumber > 0 ? $" ({mode.AccountNumber})" : string.Empty),
                    mode.Code))
                .ToList();
        }

        // The saved value goes through AddMissingOption before the empty option is inserted at
        // index 0, so the empty option is first in the list on return.
        AddMissingOption(model.AvailablePrintTemplates, settings.PrintTemplate);
        model.AvailablePrintTemplates.Insert(0, new SelectListItem(noneText, string.Empty));
        // Both saved terms, paid and unpaid, are checked against the one terms list because both
        // dropdowns use it.
        AddMissingOption(model.AvailableTermsOfPayments, settings.TermsOfPaymentPaid);
        AddMissingOption(model.AvailableTermsOfPayments, settings.TermsOfPaymentUnpaid);
        model.AvailableTermsOfPayments.Insert(0, new SelectListItem(noneText, string.Empty));
        AddMissingOption(model.AvailableModesOfPayments, settings.DefaultModeOfPayment);
        model.AvailableModesOfPayments.Insert(0, new SelectListItem(noListsOptionText, string.Empty));

        // Payment methods come from every loaded payment plugin, shown by friendly name with the
        // system name as the value, the same form that ExcludedPaymentMethods holds.
        var paymentMethods = await _paymentPluginManager.LoadAllPluginsAsync();
        foreach (var paymentMethod in paymentMethods)
        {
            model.AvailablePaymentMethods.Add(new SelectListItem(paymentMethod.PluginDescriptor.FriendlyName, paymentMethod.PluginDescriptor.SystemName));
        }
        // Each saved exclusion also goes through AddMissingOption, the same handling the Fortnox
        // lists get.
        foreach (var method in model.SelectedExcludedPaymentMethods)
        {
            AddMissingOption(model.AvailablePaymentMethods, method);
        }

        // Duplicate texts are merged, so three fetches failing with the same text give one
        // message; different texts are joined with '; '.
        if (listErrors.Any())
            model.ListsError = string.Join("; ", listErrors.Distinct());

        // Override flags are read only for a store scope; in the shared scope they keep the
        // model's defaults.
        if (storeScope > 0)
        {
            // Each flag is true when the setting has a value saved for this store. Only editable
            // settings have flags: the company, token and connection fields and the three global
            // fields have none.
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
            model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ClientId, storeScope);
            // ClientSecret gets a flag even though the model carries only HasClientSecret and not
            // the secret itself.
            model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ClientSecret, storeScope);
            model.Scopes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Scopes, storeScope);
            model.UseServiceAccount_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseServiceAccount, storeScope);
            model.UsePkce_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UsePkce, storeScope);
            model.DocumentTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DocumentType, storeScope);
            model.ExportTriggerId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportTrigger, storeScope);
            model.ExportFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportFromDateUtc, storeScope);
            model.ExcludedPaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExcludedPaymentMethods, storeScope);
            model.SkipZeroTotalOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipZeroTotalOrders, storeScope);
            model.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxUploadAttempts, storeScope);
            model.BookkeepInvoices_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BookkeepInvoices, storeScope);
            model.CreateInvoiceFromOrder_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateInvoiceFromOrder, storeScope);
            model.InvoiceDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceDateSource, storeScope);
            model.DeliveryDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DeliveryDateSource, storeScope);
            model.SalesTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesType, storeScope);
            model.TaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TaxMode, storeScope);
            model.DocumentLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DocumentLanguage, storeScope);
            model.PrintTemplate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PrintTemplate, storeScope);
            model.TermsOfPaymentPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TermsOfPaymentPaid, storeScope);
            model.TermsOfPaymentUnpaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TermsOfPaymentUnpaid, storeScope);
            model.PaymentTermDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentTermDays, storeScope);
            model.OurReference_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OurReference, storeScope);
            model.InvoiceRemarksPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceRemarksPaid, storeScope);
            model.InvoiceRemarksUnpaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceRemarksUnpaid, storeScope);
            model.InvoiceComments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceComments, storeScope);
            model.UnitCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnitCode, storeScope);
            model.CustomerModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerMode, storeScope);
            model.CollectiveCustomerNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CollectiveCustomerNumberPrefix, storeScope);
            model.CustomerNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerNumberPrefix, storeScope);
            model.UseCompanyAsCustomer_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseCompanyAsCustomer, storeScope);
            model.ItemSyncModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ItemSyncMode, storeScope);
            model.ProductKeyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductKey, storeScope);
            model.UseOss_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseOss, storeScope);
            model.SalesAccount25_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccount25, storeScope);
            model.SalesAccount12_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccount12, storeScope);
            model.SalesAccount6_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccount6, storeScope);
            model.SalesAccount0_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccount0, storeScope);
            model.SalesAccountEuReverse_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccountEuReverse, storeScope);
            model.SalesAccountExport_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccountExport, storeScope);
            model.RoundingAccount_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RoundingAccount, storeScope);
            model.RegisterPayments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RegisterPayments, storeScope);
            model.BookkeepPayments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BookkeepPayments, storeScope);
            model.DefaultModeOfPayment_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultModeOfPayment, storeScope);
            model.PaymentModeMappings_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentModeMappings, storeScope);
            model.MarkOrdersPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MarkOrdersPaid, storeScope);
            model.SyncRefunds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncRefunds, storeScope);
            model.VoidCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.VoidCancelledOrders, storeScope);
            model.AddInvoiceToOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AddInvoiceToOrderNotes, storeScope);
            model.InvoiceEmailModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceEmailMode, storeScope);
            model.MarkInvoiceSentInFortnox_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MarkInvoiceSentInFortnox, storeScope);
            // LogModeId is flagged per store, unlike LogRetentionDays, which always shows its
            // global value.
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
        }

        return model;
    }
}
