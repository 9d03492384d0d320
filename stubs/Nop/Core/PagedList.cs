// Stand-in for nopCommerce (Nop.Core): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core;

/// <summary>
/// A page of a larger list
/// </summary>
public interface IPagedList<T> : IList<T>
{
    int TotalCount { get; }

    bool HasNextPage { get; }
}

/// <summary>
/// A page of a larger list
/// </summary>
public class PagedList<T> : List<T>, IPagedList<T>
{
    public PagedList(IList<T> source, int pageIndex, int pageSize, int totalCount) : base(source)
    {
        TotalCount = totalCount;
        HasNextPage = (pageIndex + 1L) * pageSize < totalCount;
    }

    public int TotalCount { get; }

    public bool HasNextPage { get; }
}
