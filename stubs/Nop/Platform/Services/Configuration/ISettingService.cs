// Stand-in for nopCommerce (Nop.Services.Configuration): written from the plugin's calls, not nopCommerce's code.
using System.Linq.Expressions;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;

namespace Nop.Services.Configuration;

/// <summary>
/// Settings: one Setting row per property, named "typename.propertyname" in lower case, per store
/// with fallback to store 0
/// </summary>
public interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new();

    /// <summary>
    /// Saves the value for the store when overrideForStore (or storeId is 0), else deletes the store's value
    /// </summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>
    /// Whether the store has its own value (no fallback to store 0)
    /// </summary>
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    /// <summary>
    /// Deletes every stored value of the settings class (all stores)
    /// </summary>
    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    Task<IList<Setting>> GetAllSettingsAsync();

    Task DeleteSettingsAsync(IList<Setting> settings);

    Task ClearCacheAsync();
}
