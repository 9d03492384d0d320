// Stand-in for nopCommerce (Nop.Core.Domain.Orders): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Orders;

/// <summary>
/// A line of an order
/// </summary>
public class OrderItem : BaseEntity
{
    public int OrderId { get; set; }

    public int ProductId { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPriceInclTax { get; set; }

    public decimal UnitPriceExclTax { get; set; }

    public decimal PriceInclTax { get; set; }

    public decimal PriceExclTax { get; set; }

    public string AttributeDescription { get; set; }

    public string AttributesXml { get; set; }
}
