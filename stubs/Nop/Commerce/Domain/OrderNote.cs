// Stand-in for nopCommerce (Nop.Core.Domain.Orders): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Orders;

/// <summary>
/// A note on an order
/// </summary>
public class OrderNote : BaseEntity
{
    public int OrderId { get; set; }

    public string Note { get; set; }

    public int DownloadId { get; set; }

    public bool DisplayToCustomer { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
