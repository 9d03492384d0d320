/*
 * Creates the plugin's database tables through FluentMigrator: tables for order sync, refund sync,
 * log and tax mapping records, then lookup indexes on the sync and log tables. Each table and
 * index is guarded by an existence check against the live schema, so Up adds only what is missing
 * and can run against a partly built database. Up queues its expressions in order, so each table
 * is created before the indexes that need it, and an index check on a table that does not exist
 * yet finds nothing and queues the index. Down drops only the log and tax-mapping tables.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

/// <summary>
/// Tables that exist independent of base schema
/// </summary>
[NopMigration("2026/10/21 09:30:00:0000000", "MelveVo.FortnoxIntegration base schema")]
public class SchemaMigration : Migration
{
    #region Ctor

    #endregion

    #region Methods

    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        //tables for this plugin
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync))).Exists())
            Create.TableFor<FortnoxOrderSync>();
        
        // Refund sync rows get their own table, and its OrderId index below is not unique, so one
        // order can have several refund rows; the order-sync OrderId index, in contrast, is unique
        // and allows at most one sync row per order.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxRefundSync))).Exists())
            Create.TableFor<FortnoxRefundSync>();
        
        // The log table is indexed below by creation time, in descending order, and by order id.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxLog))).Exists())
            Create.TableFor<FortnoxLog>();

        // The tax mapping table gets no extra index in this migration.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxTaxMapping))).Exists())
            Create.TableFor<FortnoxTaxMapping>();

        // ----- ZENDATRA_FNX_OrderSync -----
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
            .Index("IX_ZENDATRA_FNX_OrderSync_OrderId").Exists())
            Create.Index("IX_ZENDATRA_FNX_OrderSync_OrderId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
                .OnColumn(nameof(FortnoxOrderSync.OrderId)).Ascending().WithOptions().Unique()
                .WithOptions().NonClustered();

        // StoreId comes first in each of the composite indexes, so they serve queries that filter
        // by store alone or by store plus a status. A filter on a status without a store cannot
        // seek on these indexes.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
            .Index("IX_ZENDATRA_FNX_OrderSync_StoreId_StatusId").Exists())
            Create.Index("IX_ZENDATRA_FNX_OrderSync_StoreId_StatusId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
                .OnColumn(nameof(FortnoxOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(FortnoxOrderSync.StatusId)).Ascending()
                .WithOptions().NonClustered();

        // Same store-first layout for document status, for example finding the rows in store 1
        // that have a given DocumentStatusId.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
            .Index("IX_ZENDATRA_FNX_OrderSync_StoreId_DocumentStatusId").Exists())
            Create.Index("IX_ZENDATRA_FNX_OrderSync_StoreId_DocumentStatusId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
                .OnColumn(nameof(FortnoxOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(FortnoxOrderSync.DocumentStatusId)).Ascending()
                .WithOptions().NonClustered();

        // Payment sync status gets its own store-first index, apart from the order status and
        // document status indexes, because a two-column index can seek on only one status column
        // after StoreId.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
            .Index("IX_ZENDATRA_FNX_OrderSync_StoreId_PaymentSyncStatusId").Exists())
            Create.Index("IX_ZENDATRA_FNX_OrderSync_StoreId_PaymentSyncStatusId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
                .OnColumn(nameof(FortnoxOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(FortnoxOrderSync.PaymentSyncStatusId)).Ascending()
                .WithOptions().NonClustered();

        // The invoice number index is not unique, so the database accepts the same invoice number
        // on several rows.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
            .Index("IX_ZENDATRA_FNX_OrderSync_InvoiceNumber").Exists())
            Create.Index("IX_ZENDATRA_FNX_OrderSync_InvoiceNumber")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
                .OnColumn(nameof(FortnoxOrderSync.InvoiceNumber)).Ascending()
                .WithOptions().NonClustered();

        // Lets a sync row be found from its Fortnox order number. This index is also non-unique.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
            .Index("IX_ZENDATRA_FNX_OrderSync_FortnoxOrderNumber").Exists())
            Create.Index("IX_ZENDATRA_FNX_OrderSync_FortnoxOrderNumber")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxOrderSync)))
                .OnColumn(nameof(FortnoxOrderSync.FortnoxOrderNumber)).Ascending()
                .WithOptions().NonClustered();

        // ----- ZENDATRA_FNX_RefundSync -----
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxRefundSync)))
            .Index("IX_ZENDATRA_FNX_RefundSync_OrderId").Exists())
            Create.Index("IX_ZENDATRA_FNX_RefundSync_OrderId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxRefundSync)))
                .OnColumn(nameof(FortnoxRefundSync.OrderId)).Ascending()
                .WithOptions().NonClustered();

        // This store-and-status composite for refund rows has the same layout as the order-sync
        // one, with StoreId leading.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxRefundSync)))
            .Index("IX_ZENDATRA_FNX_RefundSync_StoreId_StatusId").Exists())
            Create.Index("IX_ZENDATRA_FNX_RefundSync_StoreId_StatusId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxRefundSync)))
                .OnColumn(nameof(FortnoxRefundSync.StoreId)).Ascending()
                .OnColumn(nameof(FortnoxRefundSync.StatusId)).Ascending()
                .WithOptions().NonClustered();

        // Lets a refund row be found from its credit invoice number. This index is non-unique.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxRefundSync)))
            .Index("IX_ZENDATRA_FNX_RefundSync_CreditInvoiceNumber").Exists())
            Create.Index("IX_ZENDATRA_FNX_RefundSync_CreditInvoiceNumber")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxRefundSync)))
                .OnColumn(nameof(FortnoxRefundSync.CreditInvoiceNumber)).Ascending()
                .WithOptions().NonClustered();

        // ----- ZENDATRA_FNX_Log -----
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxLog)))
            .Index("IX_ZENDATRA_FNX_Log_CreatedOnUtc").Exists())
            Create.Index("IX_ZENDATRA_FNX_Log_CreatedOnUtc")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxLog)))
                .OnColumn(nameof(FortnoxLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();

        // Per-order log lookup, sorted ascending; the CreatedOnUtc index above is descending to
        // suit newest-first reads.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxLog)))
            .Index("IX_ZENDATRA_FNX_Log_OrderId").Exists())
            Create.Index("IX_ZENDATRA_FNX_Log_OrderId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxLog)))
                .OnColumn(nameof(FortnoxLog.OrderId)).Ascending()
                .WithOptions().NonClustered();
    }

    /// <summary>
    /// Collect the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        // Each drop is guarded by an existence check, so Down does not fail when the table is
        // already gone. Dropping a table also removes its indexes.
        if (Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxLog))).Exists())
            Delete.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxLog)));

        // Only the log and tax-mapping tables are dropped. The order-sync and refund-sync tables
        // and their indexes remain after Down.
        if (Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxTaxMapping))).Exists())
            Delete.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxTaxMapping)));
    }

    #endregion
}
