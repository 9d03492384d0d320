using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

public class FortnoxOrderSyncBuilder : NopEntityBuilder<FortnoxOrderSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn("FortnoxNumber").AsString(50).Nullable()
             .WithColumn("FortnoxInvoiceNumber").AsString(50).Nullable()
             .WithColumn("FortnoxCreditNumber").AsString(50).Nullable()
             .WithColumn("FortnoxVatAmount").AsDecimal(18, 4)
             .WithColumn("FortnoxTotalAmount").AsDecimal(18, 4)
             .WithColumn("FortnoxCurrency").AsString(10).Nullable()
             .WithColumn("FortnoxYourReference").AsString(20).Nullable()
             .WithColumn("SyncedAt").AsString(50).Nullable()
             .WithColumn("LastPatchedAt").AsString(50).Nullable()
             .WithColumn("InvoicedAt").AsString(50).Nullable();
    }
}
