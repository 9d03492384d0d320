// Stand-in for nopCommerce (Nop.Services.Common): written from the plugin's calls, not nopCommerce's code.
using System.ComponentModel;
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

/// <summary>
/// Generic attributes: key/values per entity (KeyGroup = entity type name)
/// </summary>
public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key);

    /// <summary>
    /// Saves the value; a null or empty value deletes the attribute
    /// </summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value);
}

public class GenericAttributeService : IGenericAttributeService
{
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    /// <summary>
    /// Attributes here carry no store: the lookup matches entity id, key group and key only. In
    /// nopCommerce, the get and save calls also take a storeId (default 0) and filter on it, and
    /// the get call also takes a defaultValue argument.
    /// </summary>
    protected virtual async Task<GenericAttribute> FindAttributeAsync(BaseEntity entity, string key)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var keyGroup = entity.GetType().Name;
        var entityId = entity.Id;

        return (await _genericAttributeRepository.GetAllAsync(query => query.Where(attribute =>
                attribute.EntityId == entityId && attribute.KeyGroup == keyGroup && attribute.Key == key)))
            .FirstOrDefault();
    }

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key)
    {
        var attribute = await FindAttributeAsync(entity, key);
        if (string.IsNullOrEmpty(attribute?.Value))
            return default;

        var converter = TypeDescriptor.GetConverter(typeof(TPropType));
        try
        {
            return (TPropType)converter.ConvertFromString(null, CultureInfo.InvariantCulture, attribute.Value);
        }
        catch (Exception)
        {
            return default;
        }
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value)
    {
        var attribute = await FindAttributeAsync(entity, key);
        var valueStr = value == null
            ? null
            : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToString(null, CultureInfo.InvariantCulture, value);

        if (string.IsNullOrEmpty(valueStr))
        {
            if (attribute != null)
                await _genericAttributeRepository.DeleteAsync(attribute);

            return;
        }

        if (attribute == null)
        {
            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key,
                Value = valueStr
            });
        }
        else if (attribute.Value != valueStr)
        {
            attribute.Value = valueStr;
            await _genericAttributeRepository.UpdateAsync(attribute);
        }
    }
}
