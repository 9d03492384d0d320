// Stand-in for nopCommerce (Nop.Core.Caching): written from the plugin's calls, not nopCommerce's code.
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

/// <summary>
/// Cache shared by the whole application
/// </summary>
public interface IStaticCacheManager
{
    /// <summary>
    /// A copy of the key with its key string formatted with the parameters (string.Format)
    /// </summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    /// <summary>
    /// Gets the cached value or acquires and caches it
    /// </summary>
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    Task SetAsync<T>(CacheKey key, T data);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task RemoveByPrefixAsync(string prefix);
}

/// <summary>
/// In-memory cache (register as a singleton)
/// </summary>
public class MemoryCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresOnUtc)> _items = new(StringComparer.OrdinalIgnoreCase);

    protected static object CreateParameter(object parameter)
    {
        return parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            _ => Convert.ToString(parameter, CultureInfo.InvariantCulture)
        };
    }

    public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        // This stub keeps the CacheTime of the given key (60 minutes unless it was changed),
        // unlike nopCommerce, which sets the prepared key's CacheTime to the configured default
        // cache time.
        return cacheKey.Create(CreateParameter, cacheKeyParameters);
    }

    protected virtual bool TryGet(string key, out object value)
    {
        value = null;
        if (!_items.TryGetValue(key, out var item))
            return false;

        if (item.ExpiresOnUtc <= DateTime.UtcNow)
        {
            _items.TryRemove(key, out _);
            return false;
        }

        value = item.Value;

        return true;
    }

    public virtual Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        return Task.FromResult(TryGet(key.Key, out var value) && value is T typed ? typed : defaultValue);
    }

    public virtual async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (TryGet(key.Key, out var value) && value is T typed)
            return typed;

        var result = await acquire();
        await SetAsync(key, result);

        return result;
    }

    public virtual Task SetAsync<T>(CacheKey key, T data)
    {
        if (data != null && key.CacheTime > 0)
            _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));

        return Task.CompletedTask;
    }

    public virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);

        return Task.CompletedTask;
    }

    public virtual Task RemoveByPrefixAsync(string prefix)
    {
        foreach (var key in _items.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            _items.TryRemove(key, out _);

        return Task.CompletedTask;
    }
}
