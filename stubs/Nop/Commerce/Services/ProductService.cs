// Stand-in for nopCommerce (Nop.Services.Catalog): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

/// <summary>
/// Products; attribute combinations are not modelled, so the Format… methods return the product's own value
/// </summary>
public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    Task<string> FormatSkuAsync(Product product, string attributesXml = null);

    Task<string> FormatMpnAsync(Product product, string attributesXml = null);

    Task<string> FormatGtinAsync(Product product, string attributesXml = null);
}

public class ProductService : IProductService
{
    private readonly IRepository<Product> _productRepository;

    public ProductService(IRepository<Product> productRepository) => _productRepository = productRepository;

    public virtual Task<Product> GetProductByIdAsync(int productId) =>
        _productRepository.GetByIdAsync(productId);

    public virtual Task<string> FormatSkuAsync(Product product, string attributesXml = null) =>
        Task.FromResult(product?.Sku);

    public virtual Task<string> FormatMpnAsync(Product product, string attributesXml = null) =>
        Task.FromResult(product?.ManufacturerPartNumber);

    public virtual Task<string> FormatGtinAsync(Product product, string attributesXml = null) =>
        Task.FromResult(product?.Gtin);
}
