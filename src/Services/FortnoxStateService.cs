/*
 * Keeps per-store Fortnox values such as tokens, scopes and connection errors as name/value rows
 * in a FortnoxState table, with store 0 as the shared row that store-specific lookups can fall
 * back to. Every public call first goes through EnsureReadyAsync, which runs once per process: it
 * creates the table by applying migrations if a probe query fails, then copies matching
 * FortnoxIntegrationSettings.* settings into rows and writes a marker row so that import never
 * repeats. Reads load the store's rows plus the shared rows, then resolve names in memory
 * case-insensitively. Writes convert values to invariant strings and handle concurrent inserts by
 * re-reading the row.
 */
using System.ComponentModel;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Setting = Nop.Core.Domain.Configuration.Setting;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxStateService : IFortnoxStateService
{
    #region Constants

    /// <summary>
    /// Put before the property name of an imported FortnoxIntegrationSettings.* setting; empty, so a setting such as
    /// FortnoxIntegrationDefaults.StatusCheckSettingPrefix + n is read back under FortnoxStateNames.LastStatusCheckPrefix + n
    /// </summary>
    private const string FortnoxStatePrefix = "";

    /// <summary>
    /// Checked before the generic prefix rule in GetStateName, case-insensitively, mapping each of
    /// these eight full setting keys to the bare property name.
    /// </summary>
    private static readonly Dictionary<string, string> LegacySettingNames = new(StringComparer.InvariantCultureIgnoreCase)
    {
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.ClientId)}"] = nameof(FortnoxIntegrationSettings.ClientId),
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.ClientSecret)}"] = nameof(FortnoxIntegrationSettings.ClientSecret),
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.AccessToken)}"] = nameof(FortnoxIntegrationSettings.AccessToken),
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.RefreshToken)}"] = nameof(FortnoxIntegrationSettings.RefreshToken),
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.AccessTokenExpiresOnUtc)}"] = nameof(FortnoxIntegrationSettings.AccessTokenExpiresOnUtc),
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.RefreshTokenIssuedOnUtc)}"] = nameof(FortnoxIntegrationSettings.RefreshTokenIssuedOnUtc),
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.GrantedScopes)}"] = nameof(FortnoxIntegrationSettings.GrantedScopes),
        [$"{nameof(FortnoxIntegrationSettings)}.{nameof(FortnoxIntegrationSettings.ConnectionError)}"] = nameof(FortnoxIntegrationSettings.ConnectionError)
    };

    #endregion

    #region Fields

    /// <summary>
    /// Static, so all instances share one gate and one flag; initialization runs once per process,
    /// not once per service instance.
    /// </summary>
    private static readonly SemaphoreSlim InitializationSemaphore = new(1, 1);
    /// <summary>
    /// Volatile so the lock-free fast-path check sees the value set by another thread after it
    /// finishes initializing.
    /// </summary>
    private static volatile bool _initialized;

    private readonly IRepository<FortnoxState> _stateRepository;
    /// <summary>
    /// Used only to resolve IMigrationManager when the table probe fails.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public FortnoxStateService(IRepository<FortnoxState> stateRepository,
        IServiceProvider serviceProvider,
        ISettingService settingService)
    {
        _stateRepository = stateRepository;
        _serviceProvider = serviceProvider;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns true when this call inserted the row and false when the insert failed but a row with
    /// the same name and store already exists; any other failure is rethrown to the caller.
    /// </summary>
    protected virtual async Task<bool> TryInsertAsync(FortnoxState state)
    {
        try
        {
            await _stateRepository.InsertAsync(state, false);

            return true;
        }
        catch
        {
            // Another instance likely inserted it concurrently; that's acceptable.
            if (await _stateRepository.Table.AnyAsync(s => s.Name == state.Name && s.StoreId == state.StoreId))
                return false;

            throw;
        }
    }

    /// <summary>
    /// Any exception from the probe query counts as a missing table, and the plugin assembly's
    /// pending migrations are applied; the Id == 0 filter only makes the query touch the table.
    /// </summary>
    protected virtual async Task EnsureTableAsync()
    {
        try
        {
            _ = await _stateRepository.Table.AnyAsync(s => s.Id == 0);
        }
        catch
        {
            _serviceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(FortnoxState).Assembly, MigrationProcessType.Update);
        }
    }

    /// <summary>
    /// The import runs at most once: a shared ImportedFromSettings row, holding the plugin release
    /// version, marks it done.
    /// </summary>
    protected virtual async Task ImportSettingsAsync()
    {
        var states = await _stateRepository.Table.ToListAsync();

        if (FindValue(states, FortnoxStateNames.ImportedFromSettings, 0, false) is not null)
            return;

        foreach (var setting in await _settingService.GetAllSettingsAsync())
        {
            var stateName = GetStateName(setting.Name);

            // Existing rows win over settings, matched on the exact store with no shared fallback;
            // adding each new row to the local list also skips a later setting that maps to the
            // same name and store.
            if (stateName is null || FindValue(states, stateName, setting.StoreId, false) is not null)
                continue;

            var state = new FortnoxState
            {
                StoreId = setting.StoreId,
                Name = stateName,
                Value = setting.Value ?? string.Empty,
                UpdatedOnUtc = DateTime.UtcNow
            };

            await TryInsertAsync(state);
            states.Add(state);
        }

        await TryInsertAsync(new FortnoxState
        {
            StoreId = 0,
            Name = FortnoxStateNames.ImportedFromSettings,
            Value = PluginLog.ReleaseVersion.ToString(),
            UpdatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Double-checked lock; if table setup or import throws, the flag stays false and the next call
    /// tries again.
    /// </summary>
    protected virtual async Task EnsureReadyAsync()
    {
        if (_initialized)
            return;

        await InitializationSemaphore.WaitAsync();

        try
        {
            if (_initialized)
                return;

            await EnsureTableAsync();
            await ImportSettingsAsync();

            _initialized = true;
        }
        finally
        {
            InitializationSemaphore.Release();
        }
    }

    /// <summary>
    /// Shared rows come back along with the store's own so FindValue can fall back to them without
    /// another query; for store 0 only shared rows are returned.
    /// </summary>
    protected virtual async Task<IList<FortnoxState>> GetStoreValuesAsync(int storeId)
    {
        await EnsureReadyAsync();

        return await _stateRepository.Table
            .Where(s => s.StoreId == storeId || s.StoreId == 0)
            .ToListAsync();
    }

    /// <summary>
    /// Only these six properties are replaced from state rows, each falling back to the shared row;
    /// ClientId, ClientSecret and the rest keep the values from the setting service, and a name
    /// with no row becomes null.
    /// </summary>
    public virtual async Task<FortnoxIntegrationSettings> LoadSettingsAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>(storeId);
        var values = await GetStoreValuesAsync(storeId);

        settings.AccessToken = Get<string>(nameof(FortnoxIntegrationSettings.AccessToken));
        settings.RefreshToken = Get<string>(nameof(FortnoxIntegrationSettings.RefreshToken));
        settings.AccessTokenExpiresOnUtc = Get<DateTime?>(nameof(FortnoxIntegrationSettings.AccessTokenExpiresOnUtc));
        settings.RefreshTokenIssuedOnUtc = Get<DateTime?>(nameof(FortnoxIntegrationSettings.RefreshTokenIssuedOnUtc));
        settings.GrantedScopes = Get<string>(nameof(FortnoxIntegrationSettings.GrantedScopes));
        settings.ConnectionError = Get<string>(nameof(FortnoxIntegrationSettings.ConnectionError));

        return settings;

        T? Get<T>(string name) => ConvertValue(FindValue(values, name, storeId, true)?.Value, default(T));
    }

    /// <summary>
    /// The shared fallback applies only when loadSharedValueIfNotFound is set; a missing row or a
    /// value the converter rejects yields defaultValue.
    /// </summary>
    public virtual async Task<T?> GetValueAsync<T>(string name, int storeId, T? defaultValue = default, bool loadSharedValueIfNotFound = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var value = FindValue(await GetStoreValuesAsync(storeId), name, storeId, loadSharedValueIfNotFound)?.Value;

        return ConvertValue(value, defaultValue);
    }

    /// <summary>
    /// Checks the exact store only, with no shared fallback, and queries the database rather than
    /// the cached list.
    /// </summary>
    public virtual async Task<bool> ValueExistsAsync(string name, int storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        await EnsureReadyAsync();

        return await _stateRepository.Table.AnyAsync(s => s.Name == name && s.StoreId == storeId);
    }

    public virtual async Task SetValueAsync<T>(string name, T? value, int storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        await EnsureReadyAsync();

        // A null converter result becomes an empty string, so null and empty are stored the same
        // way.
        var stringValue = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value!) ?? string.Empty;
        var state = await _stateRepository.Table.FirstOrDefaultAsync(s => s.Name == name && s.StoreId == storeId);

        if (state is null)
        {
            state = new FortnoxState
            {
                StoreId = storeId,
                Name = name,
                Value = stringValue,
                UpdatedOnUtc = DateTime.UtcNow
            };

            // If another caller inserted the same row first, it is reloaded and overwritten with
            // this value below.
            if (!await TryInsertAsync(state))
                state = await _stateRepository.Table.FirstOrDefaultAsync(s => s.Name == name && s.StoreId == storeId);
            else
                return;
        }

        // An unchanged value is not written, so UpdatedOnUtc keeps the time of the last real
        // change.
        if (state is null || string.Equals(state.Value, stringValue, StringComparison.Ordinal))
            return;

        state.Value = stringValue;
        state.UpdatedOnUtc = DateTime.UtcNow;
        await _stateRepository.UpdateAsync(state, false);
    }

    public virtual async Task DeleteValuesAsync(int storeId, params string[] names)
    {
        await EnsureReadyAsync();

        // A null array is treated as empty, blank names are skipped, and duplicates are removed so
        // each name is deleted once for that store.
        foreach (var name in (names ?? []).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct())
            _ = await _stateRepository.DeleteAsync(s => s.Name == name && s.StoreId == storeId);
    }

    /// <summary>
    /// Example: "FortnoxIntegrationSettings.ClientId" hits the dictionary and gives "ClientId";
    /// "fortnoxintegrationsettings.Foo" matches the prefix regardless of case and gives the prefix
    /// plus "Foo"; "FortnoxIntegrationSettings." or "OtherSettings.X" gives null, so the setting is
    /// not imported.
    /// </summary>
    protected static string? GetStateName(string? settingKey)
    {
        if (string.IsNullOrWhiteSpace(settingKey))
            return null;

        var normalized = settingKey.Trim();

        if (LegacySettingNames.TryGetValue(normalized, out var stateName))
            return stateName;

        var prefix = $"{nameof(FortnoxIntegrationSettings)}.";
        if (!normalized.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
            return null;

        var propertyName = normalized[prefix.Length..].Trim();

        return string.IsNullOrEmpty(propertyName) ? null : $"{FortnoxStatePrefix}{propertyName}";
    }

    /// <summary>
    /// Uses the type's TypeDescriptor converter with invariant culture; for example "abc" read as
    /// int fails IsValid and returns defaultValue instead of throwing.
    /// </summary>
    protected static T? ConvertValue<T>(string? value, T? defaultValue)
    {
        if (value is null)
            return defaultValue;

        var converter = TypeDescriptor.GetConverter(typeof(T));

        return converter.CanConvertFrom(typeof(string)) && converter.IsValid(value)
            ? (T)converter.ConvertFromInvariantString(value)!
            : defaultValue;
    }

    /// <summary>
    /// Example: for store 3, "accesstoken" with no row for store 3 returns the store 0
    /// "AccessToken" row when fallback is requested; for store 0 the first search already covers
    /// shared rows, so no second search runs.
    /// </summary>
    protected static FortnoxState FindValue(IList<FortnoxState> values, string name, int storeId, bool loadSharedValueIfNotFound)
    {
        var state = values
            .FirstOrDefault(state => state.StoreId == storeId &&
                                    string.Equals(state.Name, name, StringComparison.InvariantCultureIgnoreCase));

        return state is null && loadSharedValueIfNotFound && storeId > 0
            ? values.FirstOrDefault(state => state.StoreId == 0 &&
                                            string.Equals(state.Name, name, StringComparison.InvariantCultureIgnoreCase))
            : state;
    }

    #endregion
}
