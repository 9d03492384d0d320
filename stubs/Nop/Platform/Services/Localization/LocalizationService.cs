// Stand-in for nopCommerce (Nop.Services.Localization): written from the plugin's calls, not nopCommerce's code.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>
/// Text resources per language (a missing key is returned as the key) and localized entity values
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// The resource in the working language; the key itself when missing
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// Adds or updates resources in all languages
    /// </summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

    /// <summary>
    /// Deletes the resources whose names start with the prefix (all languages)
    /// </summary>
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix);

    /// <summary>
    /// The localized value of the entity's property, else (returnDefaultValue) the property's own value
    /// </summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true) where TEntity : BaseEntity;

    /// <summary>
    /// Resource "Enums.&lt;FullTypeName&gt;.&lt;Member&gt;", falling back to the member name
    /// </summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
}

public class LocalizationService : ILocalizationService
{
    private const string ResourcesPrefix = "Nop.localization.resources.";
    private static readonly CacheKey _resourcesCacheKey = new(ResourcesPrefix + "{0}");

    private readonly ILanguageService _languageService;
    private readonly ILocalizedEntityService _localizedEntityService;
    private readonly IRepository<LocaleStringResource> _resourceRepository;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IWorkContext _workContext;

    public LocalizationService(ILanguageService languageService,
        ILocalizedEntityService localizedEntityService,
        IRepository<LocaleStringResource> resourceRepository,
        IStaticCacheManager staticCacheManager,
        IWorkContext workContext)
    {
        _languageService = languageService;
        _localizedEntityService = localizedEntityService;
        _resourceRepository = resourceRepository;
        _staticCacheManager = staticCacheManager;
        _workContext = workContext;
    }

    #region Utilities

    protected virtual async Task<int> GetLanguageIdAsync(int? languageId)
    {
        return languageId is > 0 ? languageId.Value : (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
    }

    protected virtual async Task<IDictionary<string, string>> GetAllResourcesAsync(int languageId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(_resourcesCacheKey, languageId);

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            var resources = await _resourceRepository.GetAllAsync(query => query.Where(resource => resource.LanguageId == languageId));
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var resource in resources)
                dictionary[resource.ResourceName] = resource.ResourceValue;

            return (IDictionary<string, string>)dictionary;
        });
    }

    /// <summary>
    /// The resource value, or null when the language has no such resource
    /// </summary>
    protected virtual async Task<string> FindResourceAsync(string resourceKey)
    {
        var resources = await GetAllResourcesAsync(await GetLanguageIdAsync(null));

        return resources.TryGetValue(resourceKey.Trim(), out var value) ? value : null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// When a key is missing, nopCommerce logs a warning and has overloads that take a language id
    /// and a default value. This stub looks only in the working language and logs nothing.
    /// </summary>
    public virtual async Task<string> GetResourceAsync(string resourceKey)
    {
        if (string.IsNullOrWhiteSpace(resourceKey))
            return string.Empty;

        return await FindResourceAsync(resourceKey) ?? resourceKey;
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
    {
        foreach (var id in (await _languageService.GetAllLanguagesAsync(showHidden: true)).Select(language => language.Id))
        {
            var existing = (await _resourceRepository.GetAllAsync(query => query.Where(resource => resource.LanguageId == id)))
                .GroupBy(resource => resource.ResourceName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var (name, value) in resources)
            {
                if (existing.TryGetValue(name, out var resource))
                {
                    if (resource.ResourceValue == value)
                        continue;

                    resource.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(resource);
                }
                else
                {
                    await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                }
            }
        }

        await _staticCacheManager.RemoveByPrefixAsync(ResourcesPrefix);
    }

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
    {
        var resources = (await _resourceRepository.GetAllAsync())
            .Where(resource => resource.ResourceName?.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase) == true)
            .ToList();

        if (resources.Count > 0)
            await _resourceRepository.DeleteAsync(resources);

        await _staticCacheManager.RemoveByPrefixAsync(ResourcesPrefix);
    }

    public virtual async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true) where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        var id = await GetLanguageIdAsync(languageId);
        // nopCommerce reads the localized value only when at least two languages are published
        // (ensureTwoPublishedLanguages, on by default). This stub reads it whenever it finds a
        // language id above zero.
        if (id > 0)
        {
            var value = await _localizedEntityService.GetLocalizedValueAsync(id, entity.Id, entity.GetType().Name,
                LocalizedEntityService.GetPropertyName(keySelector));

            if (!string.IsNullOrEmpty(value))
                return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromString(null, CultureInfo.InvariantCulture, value);
        }

        return returnDefaultValue ? keySelector.Compile()(entity) : default;
    }

    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An enumeration type is required.", nameof(enumValue));

        var value = await FindResourceAsync($"Enums.{typeof(TEnum).FullName}.{enumValue}");

        // With no resource, nopCommerce splits the member name into words ("NotYetShipped" becomes
        // "Not Yet Shipped"). This stub returns the member name unchanged.
        return string.IsNullOrEmpty(value) ? enumValue.ToString() : value;
    }

    #endregion
}
