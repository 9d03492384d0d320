/*
 * Integrates the plugin with nopCommerce as a misc and widget plugin, and handles its install,
 * uninstall and upgrade. Installing seeds locale resources, a full default settings object, an
 * email template with Swedish localized values, widget activation and a recurring schedule task.
 * Uninstalling removes those same pieces, plus any setting whose name carries the plugin prefix
 * and any generic attribute keyed under "FortnoxToken.". Upgrading compares the stored settings
 * version with the release version and rewrites only that field. While active, one view component
 * is rendered in three admin order zones, and the configuration link points at the reconnect path.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Components;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Data;
using Nop.Web.Framework.Infrastructure;
using Nop.Core.Domain.Messages;

namespace MelveVo.Plugin.Misc.FortnoxIntegration;

public class FortnoxIntegrationPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    /// <summary>
    /// Injected services and settings used by the install and uninstall steps; the generic
    /// attribute repository is used only when uninstalling, to purge stored token attributes.
    /// </summary>
    private readonly EmailAccountSettings _emailAccountSettings;
    private readonly ILanguageService _languageService;
    private readonly ILocalizedEntityService _localizedEntityService;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly ISettingService _settingService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IWebHelper _webHelper;
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;
    private readonly WidgetSettings _widgetSettings;

    public FortnoxIntegrationPlugin(
        EmailAccountSettings emailAccountSettings,
        ILanguageService languageService,
        ILocalizedEntityService localizedEntityService,
        IMessageTemplateService messageTemplateService,
        ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        IWebHelper webHelper,
        IRepository<GenericAttribute> genericAttributeRepository,
        WidgetSettings widgetSettings)
    {
        _emailAccountSettings = emailAccountSettings;
        _languageService = languageService;
        _localizedEntityService = localizedEntityService;
        _messageTemplateService = messageTemplateService;
        _settingService = settingService;
        _scheduleTaskService = scheduleTaskService;
        _webHelper = webHelper;
        _genericAttributeRepository = genericAttributeRepository;
        _widgetSettings = widgetSettings;
    }

    /// <summary>
    /// Creates the message template once. Calling it again is harmless because an existing template
    /// with the same name ends the method early.
    /// </summary>
    private async Task InstallMessageTemplateAsync()
    {
        var emailTemplates = await _messageTemplateService
            .GetMessageTemplatesByNameAsync(Messages.EmailTemplateName);
        // If the template already exists, nothing is inserted and no localized values are saved,
        // so edits a store owner made to the template are not overwritten.
        if (emailTemplates.Any())
            return;

        var newEmailTemplate = new MessageTemplate
        {
            Name = Messages.EmailTemplateName,
            Subject = "Ny kund!",
            Body = "<p><br />Du har f&aring;tt en <br />Kontaktpersonens namn: <br />Telefon: <br />E-post:<br /></p>",
            IsActive = true,
            EmailAccountId = _emailAccountSettings.DefaultEmailAccountId,
            LimitedToStores = false
        };
        // The insert must come before the localized values, because those values are keyed by the
        // entity's identifier, which exists only after the insert.
        await _messageTemplateService.InsertMessageTemplateAsync(newEmailTemplate);

        var languages = await _languageService.GetAllLanguagesAsync(true);
        // Matches languages whose culture begins with the Swedish code, ignoring case. A language
        // with a null culture gives null from the conditional call, which is not equal to true, so
        // it is skipped without an exception.
        var swedishLanguages = languages.Where(language => language.LanguageCulture?.StartsWith(FortnoxIntegrationDefaults.SwedishCode, StringComparison.InvariantCultureIgnoreCase) == true);
        foreach (var language in swedishLanguages)
        {
            await _localizedEntityService.SaveLocalizedValueAsync(newEmailTemplate, x => x.Subject, Messages.EmailTemplateSubject, language.Id);
            await _localizedEntityService.SaveLocalizedValueAsync(newEmailTemplate, x => x.Body, Messages.EmailTemplateBody, language.Id);
        }
    }

    public override string GetConfigurationPageUrl()
    {
        // Concatenates the store's base location with the reconnect path, so the admin configure
        // button opens the reconnect page rather than a separate settings page.
        return $"{_webHelper.GetStoreLocation()}{FortnoxIntegrationDefaults.ReconnectPath}";
    }

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult(new List<string>
        {
            AdminWidgetZones.OrderDetailsBlock,
            AdminWidgetZones.OrderDetailsButtons,
            AdminWidgetZones.OrderListButtons 
        } as IList<string>);
    }

    /// <summary>
    /// Every zone gets the same component type, so the view component must work out from the zone
    /// which block or buttons to render. A null zone throws instead.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        ArgumentNullException.ThrowIfNull(widgetZone);
        return typeof(FortnoxIntegrationViewComponent);
    }

    /// <summary>
    /// Hidden from the admin widget list; activation is managed in code through the widget settings
    /// during install and uninstall.
    /// </summary>
    public bool HideInWidgetList => true;

    /// <summary>
    /// Order matters: locale resources first, then settings, template, widget activation and
    /// schedule task, with the base call last so the plugin is marked installed only after every
    /// step succeeds.
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();
        // Stores a complete settings object so every later load sees explicit defaults.
        // Credentials and tokens start empty, the export start date is set to the moment of
        // install, and the plugin version is recorded for later upgrade checks.
        await _settingService.SaveSettingAsync(new FortnoxIntegrationSettings
        {
            Enabled = true,
            ClientId = string.Empty,
            ClientSecret = string.Empty,
            Scopes = FortnoxIntegrationDefaults.DefaultScopes,

            UseServiceAccount = true,
            UsePkce = false,

            AccessToken = string.Empty,
            RefreshToken = string.Empty,
            GrantedScopes = string.Empty,
            ConnectionError = string.Empty,

            CompanyName = string.Empty,
            OrganizationNumber = string.Empty,
            CompanyVatNumber = string.Empty,
            DatabaseNumber = 0,
            AccountingMethod = string.Empty,

            DocumentType = DocumentType.Invoice,
            ExportTrigger = ExportTrigger.OrderPaid,
            ExportFromDateUtc = DateTime.UtcNow,
            ExcludedPaymentMethods = string.Empty,
            SkipZeroTotalOrders = false,
            MaxUploadAttempts = 5,

            BookkeepInvoices = true,
            CreateInvoiceFromOrder = true,
            InvoiceDateSource = InvoiceDateSource.ExportDate,
            DeliveryDateSource = DeliveryDateSource.ShippedDate,
            SalesType = SalesType.Goods,
            TaxMode = TaxMode.Auto,
            DocumentLanguage = DocumentLanguage.Swedish,
            PrintTemplate = string.Empty,
            TermsOfPaymentPaid = string.Empty,
            TermsOfPaymentUnpaid = string.Empty,
            PaymentTermDays = 30,
            OurReference = string.Empty,
            InvoiceRemarksPaid = "Daldarex bookkeeped invoice",
            InvoiceRemarksUnpaid = "Invoice exported from Daldarex",
            InvoiceComments = "Exported from Daldarex Online Store",
            UnitCode = FortnoxIntegrationDefaults.DefaultUnit,

            CustomerMode = CustomerMode.CollectiveCustomer,
            CollectiveCustomerNumberPrefix = "DALDAREX-COLL-",
            CustomerNumberPrefix = "DALDAREX-",
            UseCompanyAsCustomer = true,

            ItemSyncMode = ItemSyncMode.CustomLines,
            ProductKey = ProductKey.Sku,

            UseOss = false,
            SalesAccount25 = 0,
            SalesAccount12 = 0,
            SalesAccount6 = 0,
            SalesAccount0 = 0,
            SalesAccountEuReverse = 0,
            SalesAccountExport = 0,
            RoundingAccount = 3740,

            RegisterPayments = true,
            BookkeepPayments = true,
            DefaultModeOfPayment = string.Empty,
            PaymentModeMappings = string.Empty,

            MarkOrdersPaid = true,
            SyncRefunds = true,
            VoidCancelledOrders = true,

            AddInvoiceToOrderNotes = true,
            InvoiceEmailMode = InvoiceEmailMode.None,
            MarkInvoiceSentInFortnox = true,

            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,

            showDebugInfo = false,
                    
            SerialNumber = string.Empty,
            Version = PluginLog.ReleaseVersion
        });
        await InstallMessageTemplateAsync();

        // The membership check keeps the system name from being added twice on a reinstall, and
        // settings are saved only when the list actually changed.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }


        // The task is looked up by type so a reinstall does not create a duplicate. Its 600
        // seconds make it run every 10 minutes, and with StopOnError false an error does not
        // disable the task.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(FortnoxIntegrationDefaults.TaskType);
        if (task == null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = FortnoxIntegrationDefaults.TaskName,
                Seconds = 600,
                Type = FortnoxIntegrationDefaults.TaskType,
                Enabled = true,
                StopOnError = false
            });
        }
        
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // Teardown mirrors install: locale resources, schedule task, widget activation, templates,
        // settings, then token attributes, with the base call last.
        await InstallLocaleResources.UnInstallAsync();

        var task = await _scheduleTaskService.GetTaskByTypeAsync(FortnoxIntegrationDefaults.TaskType);
        if (task != null)
        {
            await _scheduleTaskService.DeleteTaskAsync(task);
        }

        if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // Deletes every template with the plugin's name, not just the first, so duplicates left by
        // earlier installs are removed too.
        var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(Messages.EmailTemplateName);
        foreach (var template in templates)
        {
            await _messageTemplateService.DeleteMessageTemplateAsync(template);
        }

        await _settingService.DeleteSettingAsync<FortnoxIntegrationSettings>();

        // Loads all settings and filters them in memory by name prefix, ignoring case. This
        // removes leftover keys under the plugin's namespace that the typed delete of the settings
        // class does not cover.
        var settings = (await _settingService.GetAllSettingsAsync())
            .Where(setting => setting.Name.StartsWith("melvevoplugin.misc.fortnoxintegration", StringComparison.InvariantCultureIgnoreCase))
            .ToList();

        if (settings.Any())
        {
            await _settingService.DeleteSettingsAsync(settings);
        }

        // Deletes every generic attribute whose key starts with "FortnoxToken.". The prefix match
        // is case-sensitive here, unlike the settings filter above.
        await _genericAttributeRepository.DeleteAsync(attribute => attribute.Key.StartsWith("FortnoxToken."));

        await base.UninstallAsync();
    }

    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Resolves the setting service from the engine container instead of using the injected
        // field.
        var settingService = EngineContext.Current.Resolve<Nop.Services.Configuration.ISettingService>();

        var settings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>();

        // Only an older stored version triggers an upgrade. An equal or newer stored version
        // leaves the settings untouched, but the locale resource update still runs with the flag
        // set to false.
        var upgradeVersion = settings.Version < PluginLog.ReleaseVersion;

        await InstallLocaleResources.UpdateAsync(upgradeVersion);

        if (upgradeVersion)
        {
            settings.Version = PluginLog.ReleaseVersion;
            // Saves only the Version property for store 0 with cache clearing turned off, then
            // clears the cache once afterwards so later loads see the new version.
            await settingService.SaveSettingAsync(settings, x => x.Version, 0, false);
            await settingService.ClearCacheAsync();
        }

        await base.UpdateAsync(currentVersion, targetVersion);
    }
}
