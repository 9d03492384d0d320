// Stand-in for nopCommerce (Nop.Core.Domain.Catalog): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Catalog;

/// <summary>
/// A product; Price is excluding tax, the tax rate comes from its tax category
/// </summary>
public class Product : BaseEntity
{
    public string Name { get; set; }

    public string Sku { get; set; }

    public string ManufacturerPartNumber { get; set; }

    public string Gtin { get; set; }

    public decimal Price { get; set; }

    public int TaxCategoryId { get; set; }

    public bool IsShipEnabled { get; set; }
}
