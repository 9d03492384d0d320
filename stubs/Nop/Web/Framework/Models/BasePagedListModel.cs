// Stand-in for nopCommerce (Nop.Web.Framework.Models): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Models;

/// <summary>
/// One page of grid rows, in the shape the grid (DataTables) reads as JSON
/// </summary>
public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    public IEnumerable<T> Data { get; set; } = [];

    public int Draw { get; set; }

    public int RecordsFiltered { get; set; }

    public int RecordsTotal { get; set; }
}
