using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers;

/// <summary>
/// Controls Fortnox settings and the OAuth connection in the nopCommerce admin area.
/// </summary>
public partial class FortnoxIntegrationSettingsController : BaseAdminController
{
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly FortnoxInvoiceBuilder _invoiceBuilder;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IFortnoxIntegrationService _fortnoxIntegrationService;
    private readonly IFortnoxStateService _stateService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILocalizationService _localizationService;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly INopFileProvider _fileProvider;
    private readonly INotificationService _notificationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly TestDataPlugin _testDataPlugin;

    public FortnoxIntegrationSettingsController(ZENDATRALogger zendatraLogger,
        FortnoxInvoiceBuilder invoiceBuilder,
        IDateTimeHelper dateTimeHelper,
        IFortnoxIntegrationService fortnoxIntegrationService,
        IFortnoxStateService stateService,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IMessageTemplateService messageTemplateService,
        INopFileProvider fileProvider,
        INotificationService notificationService,
        IPaymentPluginManager paymentPluginManager,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IStoreService storeService,
        IWorkContext workContext,
        TestDataPlugin testDataPlugin)
    {
        _zendatraLogger = zendatraLogger;
        _invoiceBuilder = invoiceBuilder;
        _dateTimeHelper = dateTimeHelper;
        _fortnoxIntegrationService = fortnoxIntegrationService;
        _stateService = stateService;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _messageTemplateService = messageTemplateService;
        _fileProvider = fileProvider;
        _notificationService = notificationService;
        _paymentPluginManager = paymentPluginManager;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _testDataPlugin = testDataPlugin;
    }

    private static string GetViewPath(string viewName)
    {
        return "~/Plugins/MelveVo.Plugin.Misc.FortnoxIntegration/Views/" + viewName + ".cshtml";
    }

    private IActionResult BackToConfiguration()
    {
        return RedirectToAction("Configure", "FortnoxIntegrationSettings", new { area = AreaNames.ADMIN });
    }

    private async Task<(int storeScope, Store store)> GetCurrentStoreAsync()
    {
        Store store = await _storeService.GetStoreBySchemeAndHostAsync();
        if (store == null)
        {
            store = await _storeContext.GetCurrentStoreAsync();
        }

        return (store?.Id ?? 0, store);
    }

    private static void AddMissingOption(IList<SelectListItem> items, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || items.Any(item => string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        items.Add(new SelectListItem(value + " (not found)", value));
    }

    private static TEnum ToEnumOrDefault<TEnum>(int value, TEnum defaultValue) where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(typeof(TEnum), value))
        {
            return defaultValue;
        }

        return (TEnum)(object)value;
    }

    private async Task<ConfigurationModel> PrepareModelAsync(int storeScope, Store store)
    {
        FortnoxIntegrationSettings settings = await _stateService.LoadSettingsAsync(storeScope);
        FortnoxConnectionState connectionState = _fortnoxIntegrationService.GetConnectionState(settings);
        FortnoxAccessTokenInfo accessTokenInfo = _fortnoxIntegrationService.ParseAccessToken(settings.AccessToken);
        bool isConnected = connectionState != FortnoxConnectionState.NotConnected && accessTokenInfo != null;

        ConfigurationModel model = new()
        {
            ActiveStoreScopeConfiguration = storeScope,
            ClientId = settings.ClientId,
            ClientSecret = _fortnoxIntegrationService.DecryptSecret(settings.ClientSecret),
            ExactOnlineCompanyExists = settings.ExactOnlineCompanyExists,
            IntegrationCode = settings.IntegrationCode,
            VoucherPrintMode = settings.VoucherPrintMode,
            DefaultVoucherPrintTemplateCode = settings.DefaultVoucherPrintTemplateCode,
            UsePkce = settings.UsePkce,
            UseServiceAccount = settings.UseServiceAccount,
            AdditionalScopes = settings.AdditionalScopes,
            Scopes = settings.Scopes,
            FortnoxCompanyDetails = settings.FortnoxCompanyDetails,
            Environment = settings.Environment.ToString(),
            IntegrationEnabled = settings.IntegrationEnabled,
            ConnectionStatusText = isConnected
                ? $"{connectionState}; token expires: {accessTokenInfo.Expires?.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
                : connectionState.ToString(),
            RedirectUri = _fortnoxIntegrationService.GetRedirectUri(store),
            PaymentTerms = settings.PaymentTerms,
            AutomaticInvoiceCreation = settings.AutomaticInvoiceCreation,
            AutomaticallyMarkInvoicesPaid = settings.AutomaticallyMarkInvoicesPaid,
            AttachInvoicePdf = settings.AttachInvoicePdf,
            UsePurchaseOrderNumberAsYourReference = settings.UsePurchaseOrderNumberAsYourReference,
            SendInvoiceIfZeroCost = settings.SendInvoiceIfZeroCost,
            SkipInvoicesOlderThan = settings.SkipInvoicesOlderThan,
            AccountType = settings.AccountType.ToString(),
            CustomAccountType = settings.CustomAccountType,
            AccountNumberPrefix = settings.AccountNumberPrefix,
            AccountNumberLength = settings.AccountNumberLength,
            AccountNumberFrom = settings.AccountNumberFrom,
            AccountNumberTo = settings.AccountNumberTo,
            SelectedDefaultCredit = settings.SelectedDefaultCredit,
            SelectedDefaultDebit = settings.SelectedDefaultDebit,
            VoucherDescription = settings.VoucherDescription,
            AvailableEnvironments = (await Environment.Sandbox.ToSelectListAsync()).ToList(),
            NumberOfDays = 30,
            IsConfigured = _fortnoxIntegrationService.HasCredentials(settings),
            IsConnected = isConnected,
            AvailableActiveStoreScopeConfigurations = [new SelectListItem(await _localizationService.GetResourceAsync("Admin.Common.StoresAll"), "0")]
        };

        model.AvailableEnvironments.Insert(0, new SelectListItem("Live", nameof(Environment.Live)));
        model.AvailableVoucherPrintModes.Add(new SelectListItem("None", nameof(VoucherPrintMode.None)));
        model.AvailableVoucherPrintModes.Add(new SelectListItem("Draft", nameof(VoucherPrintMode.Draft)));
        model.AvailableVoucherPrintModes.Add(new SelectListItem("Finalized (to be implemented)", nameof(VoucherPrintMode.Finalized)));

        foreach (FortnoxHelpers.AccountTypeEnum accountType in Enum.GetValues<FortnoxHelpers.AccountTypeEnum>())
        {
            model.AvailableAccountTypes.Add(new SelectListItem(await _localizationService.GetResourceAsync($"MelveVo.Plugin.Misc.FortnoxIntegration.AccountTypes.{accountType}"), accountType.ToString(), model.AccountType == accountType.ToString()));
        }

        if (_paymentPluginManager != null)
        {
            foreach (Nop.Services.Payments.IPaymentMethod paymentMethod in await _paymentPluginManager.LoadActivePluginsAsync(null, storeScope))
            {
                string systemName = paymentMethod.PluginDescriptor.SystemName;
                if (!settings.SelectedPaymentMethodSystemNames.Contains(systemName))
                {
                    settings.SelectedPaymentMethodSystemNames.Add(systemName);
                }

                model.AvailablePaymentMethods.Add(new SelectListItem(await _localizationService.GetLocalizedFriendlyNameAsync(paymentMethod, null), systemName, settings.SelectedPaymentMethodSystemNames.Contains(systemName)));
            }
        }
        model.AvailableVoucherPrintTemplates = await FortnoxFunctions.GetAvailableTemplatesAsync(settings);

        for (int accountNumber = Math.Max(1, settings.AccountNumberFrom); accountNumber <= Math.Min(9999, settings.AccountNumberTo); accountNumber++)
        {
            model.AvailableAccountNumbers.Add(new SelectListItem($"{settings.AccountNumberPrefix}{accountNumber.ToString().PadLeft(settings.AccountNumberLength, '0')}", accountNumber.ToString(), settings.AccountNumberPrefix + accountNumber.ToString().PadLeft(settings.AccountNumberLength, '0') == settings.AccountNumberPrefix + settings.SelectedDefaultCredit));
        }

        return model;
    }

    private async Task<IList<string>> PrepareStoredInvoiceDebugInfoAsync(FortnoxIntegrationSettings settings, bool isConnected, int storeScope)
    {
        List<string> info = [];
        bool tokenRefreshed = false;
        if (isConnected)
        {
            FortnoxConnectionState connectionState = _fortnoxIntegrationService.GetConnectionState(settings);
            if (connectionState is FortnoxConnectionState.TokenExpired or FortnoxConnectionState.RefreshRequired or FortnoxConnectionState.ScopesMissing)
            {
                info.Add($"Fortnox connection requires attention: {connectionState}. Reconnect or refresh the token from the configuration page.");
                isConnected = false;
            }
            else
            {
                try
                {
                    tokenRefreshed = await FortnoxFunctions.TokenHasBeenUpdatedAsync(settings, storeScope);
                }
                catch (Exception ex)
                {
                    await _zendatraLogger.ErrorAsync(ex.Message, ex);
                    info.Add(ex.Message);
                    isConnected = false;
                }
            }
        }
        info.Add($"Fortnox is {(isConnected ? "connected" : "not connected")}.");
        info.Add($"Fortnox's execution is {(settings.IntegrationEnabled ? "enabled" : "disabled")}.");
        info.Add($"Access Token has {(tokenRefreshed ? "been refreshed" : "not been refreshed")}.");
        info.Add($"PKCE is {(settings.UsePkce ? "enabled" : "disabled")}.");
        info.Add($"Service Account flow is {(settings.UseServiceAccount ? "enabled" : "disabled")}.");
        info.Add($"Access Token is {(string.IsNullOrWhiteSpace(settings.AccessToken) ? "not set" : "set")}.");
        info.Add($"Configured Scopes: {_fortnoxIntegrationService.BuildEffectiveScopes(settings)}");
        return info;
    }

    private async Task<bool> SaveModelAsync(ConfigurationModel model, int storeScope)
    {
        FortnoxIntegrationSettings settings = await _stateService.LoadSettingsAsync(storeScope);
        bool credentialsChanged = !string.Equals(settings.ClientId, model.ClientId, System.StringComparison.Ordinal)
            || !string.Equals(_fortnoxIntegrationService.DecryptSecret(settings.ClientSecret), model.ClientSecret, System.StringComparison.Ordinal);

        settings.ClientId = model.ClientId;
        settings.ClientSecret = _fortnoxIntegrationService.EncryptSecret(model.ClientSecret);
        settings.ExactOnlineCompanyExists = model.ExactOnlineCompanyExists;
        settings.IntegrationCode = model.IntegrationCode;
        settings.VoucherPrintMode = model.VoucherPrintMode;
        settings.DefaultVoucherPrintTemplateCode = model.DefaultVoucherPrintTemplateCode;
        settings.UsePkce = model.UsePkce;
        settings.UseServiceAccount = model.UseServiceAccount;
        settings.AdditionalScopes = model.AdditionalScopes;
        if (string.IsNullOrWhiteSpace(model.Scopes))
        {
            settings.Scopes = _fortnoxIntegrationService.BuildEffectiveScopes(settings);
        }
        settings.IntegrationEnabled = model.IntegrationEnabled;
        settings.Environment = Enum.Parse<Environment>(model.Environment);
        settings.AccountNumberPrefix = model.AccountNumberPrefix;
        settings.AccountNumberLength = model.AccountNumberLength;
        settings.AccountNumberFrom = model.AccountNumberFrom;
        settings.AccountNumberTo = model.AccountNumberTo;
        settings.SelectedDefaultCredit = model.SelectedDefaultCredit;
        settings.SelectedDefaultDebit = model.SelectedDefaultDebit;
        settings.VoucherDescription = string.IsNullOrWhiteSpace(model.VoucherDescription)
            ? new FortnoxIntegrationSettings().VoucherDescription
            : model.VoucherDescription;
        settings.PaymentTerms = model.PaymentTerms;
        settings.AutomaticInvoiceCreation = model.AutomaticInvoiceCreation;
        settings.AutomaticallyMarkInvoicesPaid = model.AutomaticallyMarkInvoicesPaid;
        settings.AttachInvoicePdf = model.AttachInvoicePdf;
        settings.UsePurchaseOrderNumberAsYourReference = model.UsePurchaseOrderNumberAsYourReference;
        settings.SendInvoiceIfZeroCost = model.SendInvoiceIfZeroCost;
        settings.SkipInvoicesOlderThan = model.SkipInvoicesOlderThan;
        settings.NumberOfDays = model.NumberOfDays ?? 0;
        settings.AccountType = Enum.Parse<FortnoxHelpers.AccountTypeEnum>(model.AccountType);
        settings.CustomAccountType = model.CustomAccountType;

        // Save selected payment methods
        settings.SelectedPaymentMethodSystemNames = model.AvailablePaymentMethods.Where(item => item.Selected).Select(item => item.Value).ToList();
        await _settingService.SaveSettingAsync(settings, storeScope);

        return credentialsChanged;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        (int storeScope, Store store) = await GetCurrentStoreAsync();
        ConfigurationModel model = await PrepareModelAsync(storeScope, store);
        await PrepareStoredInvoiceDebugInfoAsync();
        return View(GetViewPath("FortnoxIntegration.Configure"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        (int storeScope, _) = await GetCurrentStoreAsync();
        bool credentialsChanged = await SaveModelAsync(model, storeScope);
        await _testDataPlugin.RefreshRegisterAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Common.DataSaved"));
        if (credentialsChanged)
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.CredentialsChanged"));
        }

        return BackToConfiguration();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        (int storeScope, Store store) = await GetCurrentStoreAsync();
        await SaveModelAsync(model, storeScope);
        FortnoxIntegrationSettings settings = await _stateService.LoadSettingsAsync(storeScope);
        if (!_fortnoxIntegrationService.HasCredentials(settings) || string.IsNullOrWhiteSpace(_fortnoxIntegrationService.DecryptSecret(settings.ClientSecret)))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.CredentialsRequired"));
            return BackToConfiguration();
        }

        string state = FortnoxHttpClient.CreateState();
        string codeVerifier = settings.UsePkce ? FortnoxHttpClient.CreateCodeVerifier() : string.Empty;
        await _genericAttributeService.SaveAttributeAsync((await _workContext.GetCurrentCustomerAsync()), FortnoxIntegrationDefaults.AuthorizationStateAttribute, $"{state}|{storeScope}|{System.DateTime.UtcNow.Ticks}|{codeVerifier}");
        string url = FortnoxHttpClient.BuildAuthorizationUrl(settings.ClientId, _fortnoxIntegrationService.GetRedirectUri(store), string.IsNullOrWhiteSpace(settings.Scopes) ? FortnoxHttpClient.FullInvoiceScopes : settings.Scopes, state, settings.UseServiceAccount, settings.UsePkce ? FortnoxHttpClient.ComputeCodeChallenge(codeVerifier) : null);
        return Redirect(url);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> OAuthCallback(string code, string state, string error)
    {
        Customer customer = await _workContext.GetCurrentCustomerAsync();
        string savedState = await _genericAttributeService.GetAttributeAsync<string>(customer, FortnoxIntegrationDefaults.AuthorizationStateAttribute);
        await _genericAttributeService.SaveAttributeAsync<string>(customer, FortnoxIntegrationDefaults.AuthorizationStateAttribute, null);
        if (!string.IsNullOrWhiteSpace(error))
        {
            string errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizationFailed"), error);
            if (string.Equals(error, "unauthorized_client", System.StringComparison.InvariantCultureIgnoreCase))
            {
                errorMessage += " " + await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Errors.RegistrationScopesHint");
            }
            _notificationService.ErrorNotification(errorMessage);
            return BackToConfiguration();
        }

        string[] parts = (savedState ?? string.Empty).Split('|');
        if (parts.Length != 4 || string.IsNullOrWhiteSpace(state) || !string.Equals(parts[0], state, System.StringComparison.Ordinal) || !int.TryParse(parts[1], out int storeScope) || !System.Int64.TryParse(parts[2], out long issuedTicks) || System.DateTime.UtcNow - new System.DateTime(issuedTicks, System.DateTimeKind.Utc) > FortnoxIntegrationDefaults.AuthorizationStateLifetime || string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizationStateInvalid"));
            return BackToConfiguration();
        }

        Store store = storeScope > 0 ? await _storeService.GetStoreByIdAsync(storeScope) : null;
        store ??= await _storeContext.GetCurrentStoreAsync();
        try
        {
            (bool success, string errorDetail, string companyName, string organizationNumber, IList<string> warnings) = await _fortnoxIntegrationService.CompleteAuthorizationAsync(storeScope, store, code, parts[3]);
            if (success)
            {
                _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizedCompany"), companyName, organizationNumber));
                foreach (string warning in warnings)
                {
                    _notificationService.WarningNotification(warning);
                }
            }
            else
            {
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.ConnectionFailed"), errorDetail));
            }
        }
        catch (System.Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return BackToConfiguration();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        (int storeScope, _) = await GetCurrentStoreAsync();
        await SaveModelAsync(model, storeScope);
        (FortnoxCompanyInformation company, string accountingMethod, string error) = await _fortnoxIntegrationService.TestConnectionAsync(storeScope);
        if (company != null)
        {
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizedCompany"), company.CompanyName, company.OrganizationNumber, string.IsNullOrWhiteSpace(accountingMethod) ? "-" : accountingMethod));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.ConnectionTestFailed"), error));
        }

        return BackToConfiguration();
    }
}
