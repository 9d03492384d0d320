// Stand-in for nopCommerce (Nop.Services.Stores): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

/// <summary>
/// Stores
/// </summary>
public interface IStoreService
{
    /// <summary>
    /// All stores by display order, then id
    /// </summary>
    Task<IList<Store>> GetAllStoresAsync();

    Task<Store> GetStoreByIdAsync(int storeId);
}

public class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public virtual async Task<IList<Store>> GetAllStoresAsync()
    {
        return await _storeRepository.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));
    }

    public virtual Task<Store> GetStoreByIdAsync(int storeId) =>
        _storeRepository.GetByIdAsync(storeId);
}
