/*
 * Sets column types for the Fortnox tax mapping table: an optional VAT code of up to 10 characters
 * and an optional note of up to 1000.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

public class FortnoxTaxMappingBuilder : NopEntityBuilder<FortnoxTaxMapping>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FortnoxTaxMapping.VatCode)).AsString(10).Nullable()
             .WithColumn(nameof(FortnoxTaxMapping.Note)).AsString(1000).Nullable();
    }
}
