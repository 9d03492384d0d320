// Stand-in for nopCommerce (Nop.Data.Extensions): written from the plugin's calls, not nopCommerce's code.
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

/// <summary>
/// Creates an entity's table from the entity and its NopEntityBuilder
/// </summary>
public static class FluentMigratorExtensions
{
    public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity =>
        expressionRoot.TableFor(typeof(TEntity));

    /// <summary>
    /// Table named by NameCompatibilityManager with the Id identity key, the columns of the entity's builder
    /// (found in the entity's assembly), then a column for every other mappable property
    /// </summary>
    public static void TableFor(this ICreateExpressionRoot expressionRoot, Type entityType)
    {
        var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(entityType));
        table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

        var builderType = entityType.Assembly.GetTypes()
            .FirstOrDefault(type => !type.IsAbstract && typeof(NopEntityBuilder<>).MakeGenericType(entityType).IsAssignableFrom(type));
        builderType?.GetMethod(nameof(NopEntityBuilder<BaseEntity>.MapEntity))!.Invoke(Activator.CreateInstance(builderType), [table]);

        foreach (var property in EntityColumns.GetColumns(entityType))
        {
            if (table.Expression.Columns.Any(column => column.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                continue;

            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var column = WithType(table.WithColumn(property.Name), type.IsEnum ? typeof(int) : type);

            if (!property.PropertyType.IsValueType || type != property.PropertyType)
                column.Nullable();
            else
                column.NotNullable();
        }
    }

    private static ICreateTableColumnOptionOrWithColumnSyntax WithType(ICreateTableColumnAsTypeSyntax column, Type type) => type switch
    {
        _ when type == typeof(string) => column.AsString(int.MaxValue),
        _ when type == typeof(int) => column.AsInt32(),
        _ when type == typeof(bool) => column.AsBoolean(),
        _ when type == typeof(decimal) => column.AsDecimal(18, 4),
        _ when type == typeof(DateTime) => column.AsDateTime2(),
        _ when type == typeof(Guid) => column.AsGuid(),
        _ when type == typeof(byte[]) => column.AsBinary(int.MaxValue),
        _ => throw new NotSupportedException($"No column type for {type}")
    };
}
