// Stand-in for nopCommerce (Nop.Web.Framework.Models): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Models;

/// <summary>
/// Base of a grid's search model. The grid posts the DataTables fields Draw, Start and Length;
/// Page (1-based) and PageSize follow from them.
/// </summary>
public record BaseSearchModel : BaseNopModel
{
    private const int DefaultPageSize = 15;

    public int Draw { get; set; }

    public int Start { get; set; }

    public int Length { get; set; } = DefaultPageSize;

    public int PageSize => Length > 0 ? Length : DefaultPageSize;

    public int Page => Start / PageSize + 1;

    /// <summary>
    /// Starts the grid at its first page with the default page size
    /// </summary>
    public void SetGridPageSize()
    {
        Start = 0;
        Length = DefaultPageSize;
    }
}
