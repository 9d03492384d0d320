/*
 * Connects stores to the Fortnox API: it saves access and refresh tokens per store scope, records
 * connection errors, reads company details, checks that the Fortnox company has the unit and
 * currency invoices rely on, and caches Fortnox lists per database number. Store-scoped values are
 * read and written through _stateService, and GetTokenStoreIdAsync decides whether writes go to
 * the store's own scope or to shared scope 0. Requests go through _fortnoxHttpClient with a
 * FortnoxConnection, outcomes are written to _logService, and debug text reaches _zendatraLogger
 * only when showDebugInfo is on. GetStoreLock gives callers one shared single-entry lock per store
 * id.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;


public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Fields

    private readonly EmailAccountSettings _emailAccountSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly FortnoxHttpClient _fortnoxHttpClient;
    private readonly FortnoxInvoiceBuilder _invoiceBuilder;
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly IDownloadService _downloadService;
    private readonly IEmailAccountService _emailAccountService;
    private readonly IFortnoxLogService _logService;
    private readonly IFortnoxOrderSyncService _orderSyncService;
    private readonly IFortnoxStateService _stateService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly IMessageTokenProvider _messageTokenProvider;
    private readonly INopFileProvider _fileProvider;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly IWorkflowMessageService _workflowMessageService;
    /// <summary>
    /// Used here only to read the license status and the license message for CheckLicenseAsync.
    /// </summary>
    private readonly TestDataPlugin _testData;
    private readonly IEncryptionService _encryptionService;
    /// <summary>
    /// Null until the first LogMessageAsync call, which loads showDebugInfo once; later changes to
    /// the setting are not picked up by this instance.
    /// </summary>
    private bool? _debugEnabled;

    #endregion

    #region Ctor

    public FortnoxIntegrationService(
        EmailAccountSettings emailAccountSettings,
        ZENDATRALogger zendatraLogger,
        FortnoxHttpClient fortnoxHttpClient,
        FortnoxInvoiceBuilder invoiceBuilder,
        IAddressService addressService,
        ICustomerService customerService,
        IDownloadService downloadService,
        IEmailAccountService emailAccountService,
        IEncryptionService encryptionService, IFortnoxLogService logService,
        IFortnoxOrderSyncService orderSyncService,
        IFortnoxStateService stateService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ILogger logger,
        IMessageTemplateService messageTemplateService,
        IMessageTokenProvider messageTokenProvider,
        INopFileProvider fileProvider,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IWorkflowMessageService workflowMessageService,
        TestDataPlugin testData)
    {
        _emailAccountSettings = emailAccountSettings;
        _zendatraLogger = zendatraLogger;
        _fortnoxHttpClient = fortnoxHttpClient;
        _invoiceBuilder = invoiceBuilder;
        _addressService = addressService;
        _customerService = customerService;
        _downloadService = downloadService;
        _emailAccountService = emailAccountService;
        _encryptionService = encryptionService;
        _logService = logService;
        _orderSyncService = orderSyncService;
        _stateService = stateService;
        _languageService = languageService;
        _localizationService = localizationService;
        _logger = logger;
        _messageTemplateService = messageTemplateService;
        _messageTokenProvider = messageTokenProvider;
        _fileProvider = fileProvider;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _workflowMessageService = workflowMessageService;
        _testData = testData;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Sends the message to _zendatraLogger only when debug output is enabled, so every message
    /// routed here is dropped silently otherwise.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        _debugEnabled ??= (await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>()).showDebugInfo;
        if (_debugEnabled.Value)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// The lock table is static, so every instance of the service gets the same SemaphoreSlim for a
    /// given store id; the semaphore allows one holder at a time and is created on the first
    /// request for that store.
    /// </summary>
    protected static SemaphoreSlim GetStoreLock(int storeId) =>
        _storeLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Checks if the test data plugin's license is invalid and returns a message to show the user.
    /// Returns null when the license is valid.
    /// </summary>
    protected async Task<string> CheckLicenseAsync()
    {
        var licenseStatus = await _testData.GetLicenseStatusAsync();
        // Only the Expired and TrialExpired statuses block; any other status falls through and
        // returns null.
        if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            var message = await _testData.GetMessageAboutLicenceAsync();
            // A blank message from the license check is replaced with a fixed English text, so
            // callers always get a non-empty string when the license is invalid.
            return string.IsNullOrWhiteSpace(message) ? "License is invalid or has expired." : message;
        }

        return null;
    }

    protected async Task<int> AddOrderNoteAsync(
        int orderId,
        string note,
        bool displayToCustomer = false,
        int downloadId = 0)
    {
        try
        {
            // Notes hidden from the customer get an "[INTERNAL] " prefix; for example, "Invoice
            // sent" with displayToCustomer false is stored as "[INTERNAL] Invoice sent".
            var orderNote = new OrderNote
            {
                OrderId = orderId,
                Note = displayToCustomer ? note : "[INTERNAL] " + note,
                DisplayToCustomer = displayToCustomer,
                DownloadId = downloadId,
                CreatedOnUtc = DateTime.UtcNow
            };

            await _orderService.InsertOrderNoteAsync(orderNote);
            // The Id is read after the insert, so the returned value is the key assigned by the
            // insert call.
            return orderNote.Id;
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Add order note failed - OrderId: {orderId}, Error: {exception.Message}");
            // Zero tells the caller the note was not saved; the exception text is kept only if
            // debug logging is on.
            return 0;
        }
    }

    /// <summary>
    /// Picks the state scope for token values: the store's own id only when that store already has
    /// an access token, otherwise 0. For example, store 3 with no stored token maps to 0, and store
    /// 0 or a negative id always maps to 0.
    /// </summary>
    protected async Task<int> GetTokenStoreIdAsync(int storeId)
    {
        return storeId > 0 &&
               await _stateService.ValueExistsAsync(FortnoxStateNames.AccessToken, storeId)
            ? storeId
            : 0;
    }

    protected virtual async Task<(IList<T> Items, string Error)> GetCachedListAsync<T>(
        FortnoxIntegrationSettings settings,
        int storeId,
        CacheKey cacheKey,
        Func<FortnoxConnection, Task<FortnoxResponse<List<T>>>> request)
    {
        // When not connected or a connection error is recorded, an empty list with a null error is
        // returned, which callers cannot tell apart from a real empty result.
        if (!IsConnected(settings) || !string.IsNullOrWhiteSpace(settings.ConnectionError))
            return (new List<T>(), null);

        // The cache key is scoped to the Fortnox database number so switching
        // accounts can't serve a previous account's data.
        var cacheKeyWithScope = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, settings.DatabaseNumber);
        // The cache lifetime is set on the scoped key, so every list fetched here expires after
        // FortnoxIntegrationDefaults.ListCacheMinutes.
        cacheKeyWithScope.CacheTime = FortnoxIntegrationDefaults.ListCacheMinutes;

        var cachedItems = await _staticCacheManager.GetAsync<List<T>>(cacheKeyWithScope);
        if (cachedItems != null)
            return (cachedItems, null);

        var response = await request(await CreateConnectionAsync(settings, storeId));
        // Failed responses are returned with their error and nothing is cached, so the next call
        // repeats the request.
        if (!response.IsSuccess)
            return (new List<T>(), response.Error);

        // A successful response with null data is cached as an empty list, so it is not requested
        // again until the cache entry expires.
        var items = response.Data ?? new List<T>();
        await _staticCacheManager.SetAsync(cacheKeyWithScope, items);
        return (items, null);
    }

    protected virtual async Task SaveTokensAsync(int storeId, string accessToken, string refreshToken, DateTime expiresOnUtc, string scope)
    {
        // Because of GetTokenStoreIdAsync, tokens for a store that has no access token of its own
        // yet are written to shared scope 0, and only a store that already has one gets them in
        // its own scope.
        var targetStoreId = await GetTokenStoreIdAsync(storeId);

        await _stateService.SetValueAsync(FortnoxStateNames.AccessToken, EncryptSecret(accessToken), targetStoreId);
        await _stateService.SetValueAsync(FortnoxStateNames.RefreshToken, EncryptSecret(refreshToken), targetStoreId);
        await _stateService.SetValueAsync<DateTime?>(FortnoxStateNames.AccessTokenExpiresOnUtc, expiresOnUtc, targetStoreId);
        // The issue time is the moment of saving, not a value from the token response.
        await _stateService.SetValueAsync<DateTime?>(FortnoxStateNames.RefreshTokenIssuedOnUtc, DateTime.UtcNow, targetStoreId);

        // A blank scope leaves the previously stored granted scopes unchanged.
        if (!string.IsNullOrWhiteSpace(scope))
            await _stateService.SetValueAsync(FortnoxStateNames.GrantedScopes, FortnoxHttpClient.NormalizeScopes(scope), targetStoreId);

        // The refresh token is masked before it reaches the debug log.
        await LogMessageAsync($"Fortnox tokens saved for store {targetStoreId}. Refresh token: {FortnoxHttpClient.Mask(refreshToken)}.");
    }

    /// <summary>
    /// Reads fresh token values from the store-aware settings helper.
    /// Used inside the refresh-lock so we don't act on stale token values captured on the caller's `settings` reference.
    /// </summary>
    protected virtual async Task<(string AccessToken, string RefreshToken, DateTime? AccessTokenExpiresOnUtc)> ReloadTokensAsync(int storeId)
    {
        var reloaded = await _stateService.LoadSettingsAsync(storeId);
        return (DecryptSecret(reloaded.AccessToken), DecryptSecret(reloaded.RefreshToken), reloaded.AccessTokenExpiresOnUtc);
    }

    protected virtual async Task MarkConnectionErrorAsync(int storeId, string error)
    {
        // Settings are loaded for the requested store, while the error is written to the scope
        // chosen by GetTokenStoreIdAsync, which can be 0.
        var settings = await _stateService.LoadSettingsAsync(storeId);
        var targetStoreId = await GetTokenStoreIdAsync(storeId);

        // A blank error becomes a default text; any other error is trimmed and capped at 1000
        // characters before it is stored and logged.
        settings.ConnectionError = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(error) ? "Fortnox connection failed." : error.Trim(), 1000);

        await _stateService.SetValueAsync(FortnoxStateNames.ConnectionError, settings.ConnectionError, targetStoreId);
        await _logService.LogAsync(settings, storeId, FortnoxLogType.Connection, FortnoxLogLevel.Error, $"Fortnox connection error: {settings.ConnectionError}");
        // The plugin log gets the requested store id, while this warning reports the scope the
        // error was written to.
        await _logger.WarningAsync($"ZENDATRA connection error for store {targetStoreId}: {settings.ConnectionError}");
    }

    protected virtual async Task<(FortnoxCompanyInformation Company, string VatNumber, string AccountingMethod, string Error, string ErrorDetails, bool IsConnectionError)> ReadCompanyAsync(FortnoxConnection connection)
    {
        var companyResponse = await _fortnoxHttpClient.GetCompanyInformationAsync(connection);
        // Only this first call decides success; when it fails, the error falls back to a localized
        // resource, and IsConnectionProblem is passed through so callers can tell network trouble
        // from API refusals.
        if (!companyResponse.IsSuccess || companyResponse.Data == null)
            return (null, null, null, companyResponse.Error ?? await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Common.ConnectionFailed"), companyResponse.FormatDetails(), companyResponse.IsConnectionProblem);

        var details = new List<string> { companyResponse.FormatDetails() };
        var company = companyResponse.Data;
        // Mutates the caller's connection, so later calls on it use the company's database number;
        // a null number keeps the existing one.
        connection.DatabaseNumber = company.DatabaseNumber ?? connection.DatabaseNumber;

        string vatNumber = null;
        var settingsResponse = await _fortnoxHttpClient.GetCompanySettingsAsync(connection);
        // The settings and financial-year calls are best effort: a failure leaves VAT number or
        // accounting method null but still adds its details.
        if (settingsResponse.IsSuccess)
            vatNumber = settingsResponse.Data?.VATNumber;
        details.Add(settingsResponse.FormatDetails());

        string accountingMethod = null;
        var yearsResponse = await _fortnoxHttpClient.GetFinancialYearsAsync(connection,
            FortnoxHttpClient.GetSwedishToday());
        if (yearsResponse.IsSuccess)
            accountingMethod = yearsResponse.Data?.FirstOrDefault(year => !string.IsNullOrWhiteSpace(year.AccountingMethod))
                ?.AccountingMethod?.Trim()
                .ToUpperInvariant();
        details.Add(yearsResponse.FormatDetails());

        // Details of the three calls are joined with a blank line between each pair.
        return (company, vatNumber, accountingMethod, null, string.Join(Environment.NewLine + Environment.NewLine, details), false);
    }

    protected virtual async Task<IList<string>> CheckCompanySetupAsync(FortnoxIntegrationSettings settings, int storeScope, FortnoxConnection connection)
    {
        var warnings = new List<string>();

        // A blank setting falls back to FortnoxIntegrationDefaults.DefaultUnit; otherwise the
        // trimmed code is matched case-insensitively against Fortnox unit codes.
        var unitCode = string.IsNullOrWhiteSpace(settings.UnitCode) ? FortnoxIntegrationDefaults.DefaultUnit : settings.UnitCode.Trim();
        var unitsResponse = await _fortnoxHttpClient.GetUnitsAsync(connection);
        // A failed unit list request skips the check with no warning, while a successful response
        // with null data counts as the unit missing and triggers creation.
        if (unitsResponse.IsSuccess && !(unitsResponse.Data?.Any(unit => string.Equals(unit.Code?.Trim(), unitCode, StringComparison.InvariantCultureIgnoreCase)) ?? false))
        {
            // The code is cut to MaxUnitLength while description and English name keep the full
            // text, so a long setting is stored under a shortened code.
            var createResponse = await _fortnoxHttpClient.CreateUnitAsync(connection, new FortnoxUnit
            {
                Code = FortnoxInvoiceBuilder.Cut(unitCode, FortnoxIntegrationDefaults.MaxUnitLength),
                Description = unitCode,
                CodeEnglish = unitCode
            });
            if (createResponse.IsSuccess)
                await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection, FortnoxLogLevel.Success, $"Created missing Fortnox unit {unitCode}.", createResponse.FormatDetails());
            else
            {
                var message = string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Setup.MissingUnit"), unitCode, createResponse.Error);
                warnings.Add(message);
                await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection, FortnoxLogLevel.Warning, message, createResponse.FormatDetails());
            }
        }

        var currencyCode = await _invoiceBuilder.GetPrimaryCurrencyCodeAsync();
        // The currency is checked only when the store's primary currency is set and differs from
        // the home currency; a missing currency is only warned about, never created.
        if (!string.IsNullOrWhiteSpace(currencyCode) && !string.Equals(currencyCode, FortnoxIntegrationDefaults.HomeCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            var currenciesResponse = await _fortnoxHttpClient.GetCurrenciesAsync(connection);
            if (currenciesResponse.IsSuccess && !(currenciesResponse.Data?.Any(currency => string.Equals(currency.Code?.Trim(), currencyCode, StringComparison.InvariantCultureIgnoreCase)) ?? false))
            {
                var message = string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Setup.MissingCurrency"), currencyCode);
                warnings.Add(message);
                await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection, FortnoxLogLevel.Warning, message, currenciesResponse.FormatDetails());
            }
        }

        // An empty list means no problem was found or the lookups were skipped because their
        // requests failed.
        return warnings;
    }

    #endregion

    #region Methods

    public virtual string GetRedirectUri(Store store)
    {
        // A null store or URL gives an empty base, which becomes "/" so the result is a
        // root-relative path.
        var baseUrl = store?.Url?.Trim() ?? string.Empty;
        // A trailing slash is added only when missing, so a URL that already ends in "/" does not
        // get a doubled separator before the authorization path.
        if (!baseUrl.EndsWith('/'))
            baseUrl += '/';

        return $"{baseUrl}{FortnoxIntegrationDefaults.AuthorizationPath}";
    }

    #endregion
}
