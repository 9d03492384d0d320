// Stand-in for nopCommerce (Nop.Services.Configuration): written from the plugin's calls, not nopCommerce's code.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Services.Configuration;

/// <summary>
/// Settings over the Setting table; values are converted with their TypeConverter (invariant culture),
/// List&lt;string&gt; as comma-separated values
/// </summary>
public class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    #region Utilities

    protected static string GetSettingKey(Type type, string propertyName)
    {
        return (type.Name + "." + propertyName).ToLowerInvariant();
    }

    protected static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        return GetSettingKey(typeof(T), LocalizedEntityService.GetPropertyName(keySelector));
    }

    protected static IEnumerable<PropertyInfo> GetSettingProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);
    }

    protected static string ToSettingValue(object value, Type type)
    {
        return value switch
        {
            null => string.Empty,
            IEnumerable<string> strings => string.Join(",", strings),
            _ => TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? string.Empty
        };
    }

    protected static bool TryFromSettingValue(string value, Type type, out object result)
    {
        result = null;
        var parts = (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (type == typeof(List<string>))
        {
            result = parts.ToList();
            return true;
        }

        var converter = TypeDescriptor.GetConverter(type);
        if (!converter.CanConvertFrom(typeof(string)))
            return false;

        try
        {
            result = converter.ConvertFromInvariantString(value ?? string.Empty);
            return result != null || Nullable.GetUnderlyingType(type) != null || !type.IsValueType;
        }
        catch (Exception)
        {
            return false;
        }
    }

    protected virtual async Task<IDictionary<string, IList<Setting>>> GetAllSettingsDictionaryAsync()
    {
        return await _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, async () =>
            (IDictionary<string, IList<Setting>>)(await GetAllSettingsAsync())
                .GroupBy(setting => setting.Name.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => (IList<Setting>)group.ToList()));
    }

    protected virtual async Task<Setting> FindSettingAsync(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        if (!(await GetAllSettingsDictionaryAsync()).TryGetValue(key, out var settings))
            return null;

        return settings.FirstOrDefault(setting => setting.StoreId == storeId)
            ?? (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(setting => setting.StoreId == 0) : null);
    }

    protected virtual async Task SetSettingAsync(string key, string value, int storeId, bool clearCache)
    {
        var setting = (await _settingRepository.GetAllAsync(query => query.Where(s => s.Name == key && s.StoreId == storeId)))
            .FirstOrDefault();

        if (setting == null)
        {
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
        }
        else if (setting.Value != value)
        {
            setting.Value = value;
            await _settingRepository.UpdateAsync(setting);
        }

        if (clearCache)
            await ClearCacheAsync();
    }

    #endregion

    #region Methods

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        return (T)await LoadSettingAsync(typeof(T), storeId);
    }

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);

        foreach (var property in GetSettingProperties(type))
        {
            var setting = await FindSettingAsync(GetSettingKey(type, property.Name), storeId, true);
            if (setting != null && TryFromSettingValue(setting.Value, property.PropertyType, out var value))
                property.SetValue(settings, value);
        }

        return settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        // Every public, readable, writable, non-indexed property is saved here. nopCommerce skips
        // properties whose TypeConverter cannot convert from string, so such a property gets a row
        // here that nopCommerce would not write. Loading still skips it, because
        // TryFromSettingValue returns false for it.
        foreach (var property in GetSettingProperties(typeof(T)))
        {
            var value = ToSettingValue(property.GetValue(settings), property.PropertyType);
            await SetSettingAsync(GetSettingKey(typeof(T), property.Name), value, storeId, false);
        }

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        var value = ToSettingValue(keySelector.Compile()(settings), typeof(TPropType));
        await SetSettingAsync(GetSettingKey(keySelector), value, storeId, clearCache);
    }

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, false);
        else
            await DeleteSettingAsync(settings, keySelector, storeId);

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        return await FindSettingAsync(GetSettingKey(keySelector), storeId, false) != null;
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetSettingProperties(typeof(T)).Select(property => GetSettingKey(typeof(T), property.Name)).ToList();
        var settings = await _settingRepository.GetAllAsync(query => query.Where(setting => keys.Contains(setting.Name)));

        await DeleteSettingsAsync(settings);
    }

    public virtual async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        var key = GetSettingKey(keySelector);
        await _settingRepository.DeleteAsync(setting => setting.Name == key && setting.StoreId == storeId);
        await ClearCacheAsync();
    }

    public virtual async Task<IList<Setting>> GetAllSettingsAsync()
    {
        return await _settingRepository.GetAllAsync(query => query.OrderBy(setting => setting.Name).ThenBy(setting => setting.StoreId));
    }

    public virtual async Task DeleteSettingsAsync(IList<Setting> settings)
    {
        if (settings.Count > 0)
            await _settingRepository.DeleteAsync(settings);

        await ClearCacheAsync();
    }

    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    #endregion
}
