// Stand-in for nopCommerce (System.Linq): written from the plugin's calls, not nopCommerce's code.
namespace System.Linq;

/// <summary>
/// Async projection over a plain sequence (.NET's System.Linq.AsyncEnumerable has no SelectAwait over IEnumerable)
/// </summary>
public static class SelectAwaitExtensions
{
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selector);

        foreach (var item in source)
            yield return await selector(item);
    }
}
