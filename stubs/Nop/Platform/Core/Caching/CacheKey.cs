// Stand-in for nopCommerce (Nop.Core.Caching): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Caching;

/// <summary>
/// A cache key: a key string (a format string when it has parameters), the prefixes it can be
/// removed by, and its lifetime in minutes
/// </summary>
public class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; } = new();

    /// <summary>
    /// Minutes to keep the entry; 0 or less = not cached
    /// </summary>
    public int CacheTime { get; set; } = 60;

    /// <summary>
    /// A copy of this key with the key and prefixes formatted with the parameters
    /// </summary>
    public virtual CacheKey Create(Func<object, object> createParameter, params object[] keyObjects)
    {
        if (keyObjects.Length == 0)
            return new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };

        var parameters = keyObjects.Select(createParameter).ToArray();

        return new CacheKey(string.Format(Key, parameters), Prefixes.Select(prefix => string.Format(prefix, parameters)).ToArray())
        {
            CacheTime = CacheTime
        };
    }
}
