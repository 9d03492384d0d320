// Stand-in for nopCommerce (Nop.Services.Localization): written from the plugin's calls, not nopCommerce's code.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>
/// Localized values of entity properties (LocalizedProperty rows)
/// </summary>
public interface ILocalizedEntityService
{
    /// <summary>
    /// The stored localized value, or null
    /// </summary>
    Task<string> GetLocalizedValueAsync(int languageId, int entityId, string localeKeyGroup, string localeKey);

    /// <summary>
    /// Stores the localized value of the property; an empty value deletes it
    /// </summary>
    Task SaveLocalizedValueAsync<T, TPropType>(T entity, Expression<Func<T, TPropType>> keySelector, TPropType localeValue, int languageId)
        where T : BaseEntity;
}

public class LocalizedEntityService : ILocalizedEntityService
{
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

    public LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository)
    {
        _localizedPropertyRepository = localizedPropertyRepository;
    }

    internal static string GetPropertyName<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression { NodeType: ExpressionType.Convert } unary ? unary.Operand : keySelector.Body;

        return body is MemberExpression { Member: PropertyInfo property }
            ? property.Name
            : throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");
    }

    /// <summary>
    /// nopCommerce caches each localized value in the static cache. This stub queries the
    /// LocalizedProperty repository on every call, so a saved value shows at once.
    /// </summary>
    public virtual async Task<string> GetLocalizedValueAsync(int languageId, int entityId, string localeKeyGroup, string localeKey)
    {
        return (await _localizedPropertyRepository.GetAllAsync(query => query.Where(property =>
                property.LanguageId == languageId && property.EntityId == entityId &&
                property.LocaleKeyGroup == localeKeyGroup && property.LocaleKey == localeKey)))
            .FirstOrDefault()?.LocaleValue;
    }

    public virtual async Task SaveLocalizedValueAsync<T, TPropType>(T entity, Expression<Func<T, TPropType>> keySelector,
        TPropType localeValue, int languageId) where T : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        var localeKeyGroup = entity.GetType().Name;
        var localeKey = GetPropertyName(keySelector);
        var value = localeValue == null
            ? null
            : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToString(null, CultureInfo.InvariantCulture, localeValue);

        var existing = (await _localizedPropertyRepository.GetAllAsync(query => query.Where(property =>
                property.LanguageId == languageId && property.EntityId == entity.Id &&
                property.LocaleKeyGroup == localeKeyGroup && property.LocaleKey == localeKey)))
            .FirstOrDefault();

        if (string.IsNullOrEmpty(value))
        {
            if (existing != null)
                await _localizedPropertyRepository.DeleteAsync(existing);

            return;
        }

        if (existing == null)
        {
            await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
            {
                EntityId = entity.Id,
                LanguageId = languageId,
                LocaleKeyGroup = localeKeyGroup,
                LocaleKey = localeKey,
                LocaleValue = value
            });
        }
        else if (existing.LocaleValue != value)
        {
            existing.LocaleValue = value;
            await _localizedPropertyRepository.UpdateAsync(existing);
        }
    }
}
