using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration;

/// <summary>
/// The plugin's licence. The status follows from the serial number (all-stores setting) and the store URL, and only
/// the licence server can confirm it; until then the plugin runs in a trial period counted from its first use and
/// kept in the plugin's state table. The plugin holds no key to verify a licence server's proof, so no answer
/// confirms a licence: past the trial the status is TrialExpired, which stops exports.
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private readonly IFortnoxStateService _stateService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();

    private bool _trialLoaded;
    private DateTime? _trialPeriodEnd;
    private LicenseStatus? _serverStatus;

    #endregion

    #region Ctor

    public TestDataPlugin(IFortnoxStateService stateService,
        IHttpClientFactory httpClientFactory,
        IStoreContext storeContext)
    {
        _stateService = stateService;
        _httpClientFactory = httpClientFactory;
        _storeContext = storeContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Loads the end of the trial period, starting the trial on the plugin's first use. A stored start that can't be
    /// read or lies in the future gives no trial (null).
    /// </summary>
    protected virtual async Task<DateTime?> LoadTrialPeriodEndAsync()
    {
        if (_trialLoaded)
            return _trialPeriodEnd;

        var now = DateTime.UtcNow;
        DateTime? startedOnUtc;
        if (!await _stateService.ValueExistsAsync(FortnoxStateNames.TrialStartedOnUtc, 0))
        {
            await _stateService.SetValueAsync(FortnoxStateNames.TrialStartedOnUtc, now, 0);
            startedOnUtc = now;
        }
        else
            startedOnUtc = await _stateService.GetValueAsync<DateTime?>(FortnoxStateNames.TrialStartedOnUtc, 0);

        _trialPeriodEnd = startedOnUtc is { } start && start <= now
            ? DateTime.SpecifyKind(start, DateTimeKind.Utc).AddDays(FortnoxIntegrationDefaults.TrialPeriodDays)
            : null;
        _trialLoaded = true;

        return _trialPeriodEnd;
    }

    /// <summary>
    /// Sends a request to the licence server; returns its status code (null when it was not reached) and, unless it
    /// answered with success, the error to keep
    /// </summary>
    protected virtual async Task<(HttpStatusCode? statusCode, string error)> AskLicenceServerAsync(string path, object request)
    {
        var serverUrl = FortnoxIntegrationDefaults.LicenceServerUrl;
        if (string.IsNullOrWhiteSpace(serverUrl))
            return (null, "No licence server address is configured (Fortnox:LicenceServerUrl).");

        try
        {
            var client = _httpClientFactory.CreateClient(nameof(TestDataPlugin));
            client.Timeout = TimeSpan.FromSeconds(FortnoxIntegrationDefaults.LicenceRequestTimeoutSeconds);
            using var response = await client.PostAsJsonAsync(new Uri(new Uri(serverUrl.TrimEnd('/') + "/"), path), request);
            if (response.IsSuccessStatusCode)
                return (response.StatusCode, null);

            var body = await response.Content.ReadAsStringAsync();
            string error = null;
            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("error", out var errorElement))
                    error = errorElement.GetString();
            }
            catch (JsonException)
            {
            }

            return (response.StatusCode, string.IsNullOrWhiteSpace(error)
                ? $"The licence server refused the request ({(int)response.StatusCode} {response.ReasonPhrase})."
                : error);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return (null, $"The licence server could not be reached: {exception.Message}");
        }
    }

    /// <summary>
    /// Asks the licence server to register the serial number for the store URL and keeps its refusal as an error
    /// </summary>
    protected virtual async Task<LicenseStatus> RegisterAsync(string serialNumber)
    {
        var (statusCode, error) = await AskLicenceServerAsync("register", new
        {
            serialNumber,
            storeUrl = await GetStoreUrlAsync(),
            plugin = PluginLog.SystemName,
            version = PluginLog.ReleaseVersion
        });

        if (statusCode is { } code && (int)code < 300)
        {
            _errors.Add("The licence server's answer carries no proof the plugin can verify; the licence is not confirmed.");
            return LicenseStatus.BadProof;
        }

        _errors.Add(error);

        return statusCode is { } refused && (int)refused < 500 ? LicenseStatus.BadSerialNumber : LicenseStatus.ContactToSupport;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status: within the trial period the status of the serial number (Unregistered without one),
    /// past it TrialExpired
    /// </summary>
    public virtual async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var trialPeriodEnd = await LoadTrialPeriodEndAsync();
        if (trialPeriodEnd is not { } end || DateTime.UtcNow >= end)
            return LicenseStatus.TrialExpired;

        var serialNumber = (await _stateService.LoadSettingsAsync(0)).SerialNumber;
        if (string.IsNullOrWhiteSpace(serialNumber))
            return LicenseStatus.Unregistered;

        _serverStatus ??= await RegisterAsync(serialNumber.Trim());

        return _serverStatus.Value;
    }

    /// <summary>
    /// Gets the message for the admin about the licence status, or null when there is nothing to say
    /// </summary>
    public virtual async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Unregistered => $"The plugin is not registered and runs in its trial period until {GetTrialPeriodEnd()}. Enter a serial number to register it.",
            LicenseStatus.TrialExpired => "The plugin's trial period is over: exports to Fortnox are stopped until the plugin is registered.",
            LicenseStatus.Expired => "The plugin's licence has expired: exports to Fortnox are stopped.",
            LicenseStatus.BadSerialNumber => $"The licence server refused the serial number. The trial period ends on {GetTrialPeriodEnd()}.",
            LicenseStatus.BadProof => $"The licence could not be verified. The trial period ends on {GetTrialPeriodEnd()}.",
            LicenseStatus.ContactToSupport => $"The licence server could not confirm the serial number; contact support. The trial period ends on {GetTrialPeriodEnd()}.",
            _ => null
        };
    }

    /// <summary>
    /// Asks the licence server again to register the serial number (after the settings are saved)
    /// </summary>
    public virtual async Task RefreshRegisterAsync()
    {
        _errors.Clear();
        _serverStatus = null;

        var serialNumber = (await _stateService.LoadSettingsAsync(0)).SerialNumber;
        if (!string.IsNullOrWhiteSpace(serialNumber))
            _serverStatus = await RegisterAsync(serialNumber.Trim());
    }

    /// <summary>
    /// Asks the licence server to renew the trial period; its refusal is kept as an error
    /// </summary>
    /// <returns>Whether the trial period was renewed</returns>
    public virtual async Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Clear();

        var (statusCode, error) = await AskLicenceServerAsync("trial/renew", new
        {
            storeUrl = await GetStoreUrlAsync(),
            plugin = PluginLog.SystemName,
            version = PluginLog.ReleaseVersion,
            trialPeriodEnd = GetTrialPeriodEnd()
        });

        _errors.Add(statusCode is { } code && (int)code < 300
            ? "The licence server's answer carries no proof the plugin can verify; the trial period is not renewed."
            : error);

        return false;
    }

    public virtual bool HasErrors()
    {
        return _errors.Count > 0;
    }

    public virtual IList<string> GetErrors()
    {
        return _errors.ToList();
    }

    /// <summary>
    /// Gets the URL of the current store, which the licence is registered for
    /// </summary>
    public virtual async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync())?.Url?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gets the end of the trial period (UTC date), or an empty string when the plugin has no trial period
    /// </summary>
    public virtual string GetTrialPeriodEnd()
    {
        var end = _trialLoaded ? _trialPeriodEnd : LoadTrialPeriodEndAsync().GetAwaiter().GetResult();

        return end?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    #endregion
}
