// Stand-in for nopCommerce (Nop.Core.Http): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core.Http;

/// <summary>
/// Web helper over the current HTTP request
/// </summary>
public class WebHelper : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IRepository<Store> _storeRepository;

    public WebHelper(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository)
    {
        _httpContextAccessor = httpContextAccessor;
        _storeRepository = storeRepository;
    }

    public virtual string GetStoreLocation()
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request != null && request.Host.HasValue)
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";

        // no request: the current store (the first one)'s URL
        var url = _storeRepository.Table
            .OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id)
            .Select(store => store.Url)
            .FirstOrDefault();

        return string.IsNullOrEmpty(url) ? "/" : url.TrimEnd('/') + "/";
    }
}
