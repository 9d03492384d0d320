/*
 * Sets column types for the Fortnox state table, a store of values under a required name of up to
 * 200 characters.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

public class FortnoxStateBuilder : NopEntityBuilder<FortnoxState>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FortnoxState.Name)).AsString(200).NotNullable()
             .WithColumn("Value").AsString(int.MaxValue).Nullable();
    }
}
