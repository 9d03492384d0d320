// Stand-in for nopCommerce (Nop.Data.Mapping.Builders): written from the plugin's calls, not nopCommerce's code.
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

/// <summary>
/// An entity's own column definitions, applied by Create.TableFor before the columns that are generated
/// </summary>
public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
