/*
 * Admin controller for the Fortnox plugin that edits settings per store scope, starts an OAuth
 * authorization, handles the provider's callback and tests the connection. The three POST actions
 * share the Configure route, and each saves the posted settings before doing anything else.
 * Connect stores a pipe-separated value, state|storeScope|ticks|codeVerifier, as a generic
 * attribute on the current customer; OAuthCallback reads and clears it, checks it, then hands the
 * code and verifier to CompleteAuthorizationAsync. Every POST and the callback report results as
 * notifications and then redirect to the GET Configure page.
 */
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
using Nop.Services;
using Nop.Services.Payments;
using Nop.Services.Security;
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

    /// <summary>
    /// Stores each injected service as given, with no null checks or other work.
    /// </summary>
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

    /// <summary>
    /// Concatenates the plugin's views prefix, the view name and the file extension, so
    /// "FortnoxIntegration.Configure" lands between the two defaults.
    /// </summary>
    private static string GetViewPath(string viewName)
    {
        return FortnoxIntegrationDefaults.ViewsPath + viewName + FortnoxIntegrationDefaults.ViewFileExtension;
    }

    /// <summary>
    /// Each POST and the callback end here, so refreshing the browser reloads the settings page and
    /// does not resubmit a form.
    /// </summary>
    private IActionResult BackToConfiguration()
    {
        return RedirectToAction("Configure", "FortnoxIntegrationSettings", new { area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Keeps a saved value visible in a dropdown when the list no longer offers it. Blank values
    /// are ignored, and matching ignores case: with value "ABC" and an existing item "abc", nothing
    /// is added.
    /// </summary>
    private static void AddMissingOption(IList<SelectListItem> items, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || items.Any(item => string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        items.Add(new SelectListItem(value + " (not found)", value));
    }

    /// <summary>
    /// Falls back to defaultValue for an int that is not a defined member, such as a stored 99 when
    /// the enum has no 99. The int is boxed and then unboxed as TEnum, which the runtime allows
    /// when TEnum's underlying type is int.
    /// </summary>
    private static TEnum ToEnumOrDefault<TEnum>(int value, TEnum defaultValue) where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(typeof(TEnum), value))
        {
            return defaultValue;
        }

        return (TEnum)(object)value;
    }

    private static async Task<IList<SelectListItem>> PrepareEnumSelectListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        // Copies the enum select list into a List so that callers such as AddMissingOption can
        // append items to it.
        return (await value.ToSelectListAsync()).ToList();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        (int storeScope, Store store) = await GetStoreScopeAsync();
        // The model is built before the licence notifications are queued, and both happen before
        // the view is rendered.
        ConfigurationModel model = await PrepareConfigurationModelAsync(storeScope, store);
        await NotifyLicenceErrorsAsync();
        return View(GetViewPath("FortnoxIntegration.Configure"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // On validation failure this returns the GET result, which builds a fresh model from the
        // store scope instead of reusing the posted one.
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        (int storeScope, _) = await GetStoreScopeAsync();
        // SaveSettingAsync reports whether the credentials changed, and that flag decides whether
        // the extra warning below is shown.
        bool credentialsChanged = await SaveSettingAsync(storeScope, model);
        // Runs only after the settings have been saved.
        await _testDataPlugin.RefreshRegisterAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Common.DataSaved"));
        if (credentialsChanged)
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.CredentialsChanged"));
        }

        return BackToConfiguration();
    }

    /// <summary>
    /// Chosen for a Configure POST only when the submitted form carries a "connect" value.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        (int storeScope, Store store) = await GetStoreScopeAsync();
        // Saves the posted form first so that freshly typed credentials are used, then reloads the
        // settings for the same scope.
        await SaveSettingAsync(storeScope, model);
        FortnoxIntegrationSettings settings = await _stateService.LoadSettingsAsync(storeScope);
        // Requires credentials and also a client secret that decrypts to a non-blank value;
        // otherwise nothing is sent to the provider.
        if (!_fortnoxIntegrationService.HasCredentials(settings) || string.IsNullOrWhiteSpace(_fortnoxIntegrationService.DecryptSecret(settings.ClientSecret)))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.CredentialsRequired"));
            return BackToConfiguration();
        }

        string state = FortnoxHttpClient.CreateState();
        // With PKCE off the verifier is empty, but the stored value still has four parts, which
        // the callback requires.
        string codeVerifier = settings.UsePkce ? FortnoxHttpClient.CreateCodeVerifier() : string.Empty;
        // Example stored value: "k3f|2|638000000000000000|v9x", where 2 is the store scope and the
        // number is the UTC issue time in ticks.
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), FortnoxIntegrationDefaults.OAuthStateAttribute, $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}|{codeVerifier}");
        // Blank configured scopes fall back to the defaults, and a code challenge derived from the
        // verifier is sent only when PKCE is on.
        string url = FortnoxHttpClient.BuildAuthorizationUrl(settings.ClientId, _fortnoxIntegrationService.GetRedirectUri(store), string.IsNullOrWhiteSpace(settings.Scopes) ? FortnoxIntegrationDefaults.DefaultScopes : settings.Scopes, state, settings.UseServiceAccount, settings.UsePkce ? FortnoxHttpClient.ComputeCodeChallenge(codeVerifier) : null);
        return Redirect(url);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> OAuthCallback(string code, string state, string error)
    {
        Customer customer = await _workContext.GetCurrentCustomerAsync();
        // The saved state is read and then cleared at once, so a state value can complete at most
        // one callback, even when that callback fails.
        string savedState = await _genericAttributeService.GetAttributeAsync<string>(customer, FortnoxIntegrationDefaults.OAuthStateAttribute);
        await _genericAttributeService.SaveAttributeAsync<string>(customer, FortnoxIntegrationDefaults.OAuthStateAttribute, null);
        // A provider error is reported before any state check; "unauthorized_client" also gets a
        // hint about registration scopes.
        if (!string.IsNullOrWhiteSpace(error))
        {
            string errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizationFailed"), error);
            if (string.Equals(error, "unauthorized_client", StringComparison.InvariantCultureIgnoreCase))
            {
                errorMessage += " " + await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Errors.RegistrationScopesHint");
            }
            _notificationService.ErrorNotification(errorMessage);
            return BackToConfiguration();
        }

        // Null saved state becomes an empty string, which splits into one part and fails the
        // four-part check.
        string[] parts = (savedState ?? string.Empty).Split('|');
        // Rejects the callback unless the state matches exactly (ordinal), the scope and ticks
        // parse, the issue time is no older than AuthorizationStateLifetime, and a code is
        // present. A state issued before the lifetime has passed succeeds, while an older one is
        // refused even if it matches.
        if (parts.Length != 4 || string.IsNullOrWhiteSpace(state) || !string.Equals(parts[0], state, StringComparison.Ordinal) || !int.TryParse(parts[1], out int storeScope) || !long.TryParse(parts[2], out long issuedTicks) || DateTime.UtcNow - new DateTime(issuedTicks, DateTimeKind.Utc) > FortnoxIntegrationDefaults.AuthorizationStateLifetime || string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizationStateInvalid"));
            return BackToConfiguration();
        }

        // Scope 0 means all stores, so the current store is used; it is also used when the saved
        // store id no longer resolves.
        Store store = storeScope > 0 ? await _storeService.GetStoreByIdAsync(storeScope) : null;
        store ??= await _storeContext.GetCurrentStoreAsync();
        try
        {
            (bool success, string errorDetail, string companyName, string organizationNumber, IList<string> warnings) = await _fortnoxIntegrationService.CompleteAuthorizationAsync(storeScope, store, code, parts[3]);
            if (success)
            {
                // The accounting method is not returned by authorization, so "-" fills the third
                // format slot.
                _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizedCompany"), companyName, organizationNumber, "-"));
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
        catch (Exception exception)
        {
            // Any exception from the exchange becomes an error notification, and the action still
            // redirects.
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return BackToConfiguration();
    }

    /// <summary>
    /// Chosen for a Configure POST when the form carries a "testconnection" value.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        (int storeScope, _) = await GetStoreScopeAsync();
        // Saves first so the test runs against the settings just posted.
        await SaveSettingAsync(storeScope, model);
        (FortnoxCompanyInformation company, string accountingMethod, string error) = await _fortnoxIntegrationService.TestConnectionAsync(storeScope);
        // A non-null company means success; otherwise error carries the reason shown in the
        // failure message.
        if (company != null)
        {
            // A blank accounting method is shown as "-".
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizedCompany"), company.CompanyName, company.OrganizationNumber, string.IsNullOrWhiteSpace(accountingMethod) ? "-" : accountingMethod));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.ConnectionTestFailed"), error));
        }

        return BackToConfiguration();
    }
}
