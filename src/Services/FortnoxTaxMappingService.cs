/*
 * Stores tax mappings and picks the one that applies to a sale by store, country and customer
 * type. ResolveAsync reads every mapping from one cached list and does the matching in memory.
 * Each insert, update and delete removes the cached entries by prefix, so the next resolve reloads
 * the list from the database.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Tax mappings and the choice of the one that applies to a sale
/// </summary>
public class FortnoxTaxMappingService : IFortnoxTaxMappingService
{
    #region Fields

    private readonly IRepository<FortnoxTaxMapping> _taxMappingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    #endregion

    #region Ctor

    public FortnoxTaxMappingService(IRepository<FortnoxTaxMapping> taxMappingRepository,
        IStaticCacheManager staticCacheManager)
    {
        _taxMappingRepository = taxMappingRepository;
        _staticCacheManager = staticCacheManager;
    }

    #endregion

    #region Methods

    public virtual async Task<IPagedList<FortnoxTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Returns all mappings ordered by display order, then Id. With the default page size this
        // is every mapping, which is the list ResolveAsync caches.
        return await _taxMappingRepository.Table
            .OrderBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<FortnoxTaxMapping> GetByIdAsync(int id)
    {
        return await _taxMappingRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertAsync(FortnoxTaxMapping mapping)
    {
        await _taxMappingRepository.InsertAsync(mapping, false);
        // The cache is cleared after the write so that ResolveAsync stops serving the list from
        // before the change.
        await _staticCacheManager.RemoveByPrefixAsync(FortnoxCacheKeys.TaxMappingPrefix);
    }

    public virtual async Task UpdateAsync(FortnoxTaxMapping mapping)
    {
        await _taxMappingRepository.UpdateAsync(mapping, false);
        await _staticCacheManager.RemoveByPrefixAsync(FortnoxCacheKeys.TaxMappingPrefix);
    }

    public virtual async Task DeleteAsync(FortnoxTaxMapping mapping)
    {
        await _taxMappingRepository.DeleteAsync(mapping, false);
        await _staticCacheManager.RemoveByPrefixAsync(FortnoxCacheKeys.TaxMappingPrefix);
    }

    /// <summary>
    /// Of the mappings matching the store, country and customer type (store 0, country 0 and CustomerType.Any match
    /// any), the most specific wins: a set country first, then a set customer type, then a set store; then the
    /// lowest display order
    /// </summary>
    public virtual async Task<FortnoxTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(FortnoxCacheKeys.TaxMappingAllCacheKey);
        // On a cache miss the full list is loaded through GetAllAsync and kept under one shared
        // key, so a single database read serves every store and country.
        var mappings = await _staticCacheManager.GetAsync(cacheKey, async () => (await GetAllAsync()).ToList());
        var customerType = isBusiness ? CustomerType.Business : CustomerType.Consumer;

        // Take store 2, country 5 and a business buyer. A mapping for store 0, country 5 and Any
        // beats one for store 2, country 0 and Business, because a set country ranks before a set
        // customer type or store. The result is null when nothing matches.
        return mappings
            .Where(mapping => (mapping.StoreId == 0 || mapping.StoreId == storeId) &&
                              (mapping.CountryId == 0 || mapping.CountryId == countryId) &&
                              (mapping.CustomerType == CustomerType.Any || mapping.CustomerType == customerType))
            .OrderByDescending(mapping => mapping.CountryId != 0)
            .ThenByDescending(mapping => mapping.CustomerType != CustomerType.Any)
            .ThenByDescending(mapping => mapping.StoreId != 0)
            .ThenBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .FirstOrDefault();
    }

    #endregion
}
