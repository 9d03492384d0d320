using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

public class FortnoxTaxMappingBuilder : NopEntityBuilder<FortnoxTaxMapping>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn("FortnoxId").AsString(20).Nullable()
             .WithColumn("TaxCode").AsString(10).Nullable()
             .WithColumn("Description").AsString(1000).Nullable();
    }
}
