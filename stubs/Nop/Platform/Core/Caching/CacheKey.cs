// Stand-in for nopCommerce (Nop.Core.Caching): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Caching;

/// <summary>
/// A cache key: a key string (a format string when it has parameters) and its lifetime in minutes
/// </summary>
public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    public string Key { get; }

    /// <summary>
    /// Minutes to keep the entry; 0 or less = not cached
    /// </summary>
    public int CacheTime { get; set; } = 60;

    /// <summary>
    /// A copy of this key with the key formatted with the parameters
    /// </summary>
    public virtual CacheKey Create(Func<object, object> createParameter, params object[] keyObjects)
    {
        var key = keyObjects.Length == 0 ? Key : string.Format(Key, keyObjects.Select(createParameter).ToArray());

        return new CacheKey(key) { CacheTime = CacheTime };
    }
}
