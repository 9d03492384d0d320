// Stand-in for nopCommerce (Nop.Data.Mapping): written from the plugin's calls, not nopCommerce's code.
using System.Reflection;

namespace Nop.Data.Mapping;

/// <summary>
/// Which entity properties are columns: every public read/write scalar property, except enum
/// wrappers over an int "…Id" sibling
/// </summary>
internal static class EntityColumns
{
    public static IEnumerable<PropertyInfo> GetColumns(Type entityType) =>
        entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .Where(p => IsScalar(p.PropertyType) && GetWrappedColumn(p) is null)
            .OrderBy(p => p.Name == "Id" ? 0 : 1);

    /// <summary>
    /// The int "…Id" property an enum-typed property wraps, or null
    /// </summary>
    public static PropertyInfo GetWrappedColumn(PropertyInfo property)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (!type.IsEnum)
            return null;

        var idProperty = property.DeclaringType?.GetProperty(property.Name + "Id", BindingFlags.Public | BindingFlags.Instance);

        return idProperty?.PropertyType == typeof(int) || idProperty?.PropertyType == typeof(int?) ? idProperty : null;
    }

    public static bool IsScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
            || type == typeof(Guid) || type == typeof(byte[]);
    }
}
