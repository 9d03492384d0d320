// Stand-in for nopCommerce (Nop.Core): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Stores;

namespace Nop.Core;

/// <summary>
/// The store context: the current store is the first store; the admin's active store scope is a
/// generic attribute on the current customer (0 = all stores, and always 0 when there is one store)
/// </summary>
public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    Task<int> GetActiveStoreScopeConfigurationAsync();

    /// <summary>
    /// Sets the admin's active store scope (host hook for its store-scope switch); 0 = all stores
    /// </summary>
    Task SetActiveStoreScopeConfigurationAsync(int storeId);
}

public class StoreContext : IStoreContext
{
    /// <summary>
    /// Generic attribute key (on the current customer) holding the active store scope
    /// </summary>
    public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private Store _cachedStore;

    public StoreContext(IGenericAttributeService genericAttributeService, IStoreService storeService, IWorkContext workContext)
    {
        _genericAttributeService = genericAttributeService;
        _storeService = storeService;
        _workContext = workContext;
    }

    public virtual async Task<Store> GetCurrentStoreAsync()
    {
        return _cachedStore ??= (await _storeService.GetAllStoresAsync()).FirstOrDefault();
    }

    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var stores = await _storeService.GetAllStoresAsync();
        if (stores.Count < 2)
            return 0;

        var customer = await _workContext.GetCurrentCustomerAsync();
        if (customer == null)
            return 0;

        var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeAttribute);

        return stores.Any(store => store.Id == storeId) ? storeId : 0;
    }

    public virtual async Task SetActiveStoreScopeConfigurationAsync(int storeId)
    {
        var customer = await _workContext.GetCurrentCustomerAsync()
            ?? throw new InvalidOperationException("There is no customer to keep the store scope on.");

        if (storeId != 0 && await _storeService.GetStoreByIdAsync(storeId) == null)
            storeId = 0;

        await _genericAttributeService.SaveAttributeAsync(customer, StoreScopeAttribute, storeId);
    }
}
