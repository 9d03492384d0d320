// Stand-in for nopCommerce (System.Linq): written from the plugin's calls, not nopCommerce's code.
using System.Linq.Expressions;
using Nop.Core;
using L2 = LinqToDB.Async.AsyncExtensions;

namespace System.Linq;

/// <summary>
/// Async execution of repository queries, run as SQL by linq2db
/// </summary>
public static class AsyncIQueryableExtensions
{
    public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
        predicate is null ? L2.AnyAsync(source) : L2.AnyAsync(source, predicate);

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate) =>
        L2.FirstOrDefaultAsync(source, predicate);

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
        predicate is null ? L2.CountAsync(source) : L2.CountAsync(source, predicate);

    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) =>
        L2.ToListAsync(source);

    /// <summary>
    /// Unlike nopCommerce, this stub has no getOnlyTotalCount option and does not return an empty
    /// page for a null source, as nopCommerce does.
    /// </summary>
    public static async Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize)
    {
        pageSize = Math.Max(pageSize, 1);
        var count = await source.CountAsync();
        var items = await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();

        return new PagedList<TSource>(items, pageIndex, pageSize, count);
    }
}
