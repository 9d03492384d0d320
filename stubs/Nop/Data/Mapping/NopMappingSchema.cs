// Stand-in for nopCommerce (Nop.Data.Mapping): written from the plugin's calls, not nopCommerce's code.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;

namespace Nop.Data.Mapping;

/// <summary>
/// linq2db mapping of every BaseEntity type, built by reflection: table named by NameCompatibilityManager,
/// Id the identity key, a column per mappable property; enum wrappers translate to their "…Id" column in queries
/// </summary>
public class NopMappingSchema : MappingSchema
{
    public NopMappingSchema() : base(nameof(NopMappingSchema))
    {
        AddMetadataReader(new EntityMetadataReader());
    }

    private class EntityMetadataReader : IMetadataReader
    {
        private static bool IsEntity(Type type) => type is not null && typeof(BaseEntity).IsAssignableFrom(type) && !type.IsAbstract;

        public MappingAttribute[] GetAttributes(Type type) =>
            IsEntity(type) ? [new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true }] : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!IsEntity(type) || memberInfo is not PropertyInfo property)
                return [];

            if (property.Name == nameof(BaseEntity.Id))
                return [new ColumnAttribute(property.Name), new PrimaryKeyAttribute(), new IdentityAttribute()];

            if (EntityColumns.GetWrappedColumn(property) is { } idProperty)
            {
                var entity = Expression.Parameter(type, "e");
                var body = Expression.Convert(Expression.Property(entity, idProperty), property.PropertyType);

                return [new ExpressionMethodAttribute(Expression.Lambda(body, entity))];
            }

            return EntityColumns.GetColumns(type).Any(p => p.Name == property.Name)
                ? [new ColumnAttribute(property.Name) { CanBeNull = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) is not null }]
                : [];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => $".{nameof(NopMappingSchema)}.";
    }
}
