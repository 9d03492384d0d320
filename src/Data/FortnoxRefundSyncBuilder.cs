using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

public class FortnoxRefundSyncBuilder : NopEntityBuilder<FortnoxRefundSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn("RefundedAmount").AsDecimal(18, 4)
             .WithColumn("FortnoxCreditNumber").AsString(50).Nullable()
             .WithColumn("CreditInvoiceDraftUrl").AsString(50).Nullable()
             .WithColumn("ProcessedAt").AsString(50).Nullable();
    }
}
