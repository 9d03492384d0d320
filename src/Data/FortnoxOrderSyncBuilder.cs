/*
 * Sets column types for the Fortnox order sync table, where the order number, invoice number and
 * currency code are optional strings of bounded length.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

public class FortnoxOrderSyncBuilder : NopEntityBuilder<FortnoxOrderSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FortnoxOrderSync.FortnoxOrderNumber)).AsString(50).Nullable()
             .WithColumn(nameof(FortnoxOrderSync.InvoiceNumber)).AsString(50).Nullable()
             .WithColumn(nameof(FortnoxOrderSync.InvoiceTotal)).AsDecimal(18, 4)
             .WithColumn(nameof(FortnoxOrderSync.CurrencyCode)).AsString(10).Nullable();
    }
}
