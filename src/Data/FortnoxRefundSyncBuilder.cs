/*
 * Sets column types for the Fortnox refund sync table: an amount with four decimals and an
 * optional credit invoice number of up to 50 characters.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

public class FortnoxRefundSyncBuilder : NopEntityBuilder<FortnoxRefundSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FortnoxRefundSync.Amount)).AsDecimal(18, 4)
             .WithColumn(nameof(FortnoxRefundSync.CreditInvoiceNumber)).AsString(50).Nullable();
    }
}
