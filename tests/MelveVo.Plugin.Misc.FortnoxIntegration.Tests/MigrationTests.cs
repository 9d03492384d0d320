using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The plugin's Data/SchemaMigration and Data/StateSchemaMigration on a fresh SQLite file, and its entities through IRepository
/// </summary>
public sealed class MigrationTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"fortnox-tests-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _services;

    public MigrationTests()
    {
        _services = new ServiceCollection().AddNopData($"Data Source={_file}").BuildServiceProvider();
        _services.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(FortnoxState).Assembly, MigrationProcessType.Update);
    }

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_file);
    }

    private IList<string> SchemaNames(string type)
    {
        using var connection = new SqliteConnection($"Data Source={_file}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = $type";
        command.Parameters.AddWithValue("$type", type);
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));

        return names;
    }

    [Fact]
    public void Migrations_CreateThePluginTablesAndIndexes()
    {
        var tables = SchemaNames("table");
        foreach (var table in new[] { "FortnoxOrderSync", "FortnoxRefundSync", "FortnoxLog", "FortnoxTaxMapping", "FortnoxState" })
            Assert.Contains(table, tables);

        var indexes = SchemaNames("index");
        foreach (var index in new[]
        {
            "IX_ZENDATRA_FNX_OrderSync_OrderId", "IX_ZENDATRA_FNX_OrderSync_StoreId_StatusId",
            "IX_ZENDATRA_FNX_OrderSync_StoreId_DocumentStatusId", "IX_ZENDATRA_FNX_OrderSync_StoreId_PaymentSyncStatusId",
            "IX_ZENDATRA_FNX_OrderSync_InvoiceNumber", "IX_ZENDATRA_FNX_OrderSync_FortnoxOrderNumber",
            "IX_ZENDATRA_FNX_RefundSync_OrderId", "IX_ZENDATRA_FNX_RefundSync_StoreId_StatusId",
            "IX_ZENDATRA_FNX_RefundSync_CreditInvoiceNumber", "IX_ZENDATRA_FNX_Log_CreatedOnUtc",
            "IX_ZENDATRA_FNX_Log_OrderId", "IX_ZENDATRA_FNX_State_Name_StoreId"
        })
            Assert.Contains(index, indexes);
    }

    [Fact]
    public void Migrations_RunTwiceWithoutError()
    {
        _services.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(FortnoxState).Assembly, MigrationProcessType.Update);

        Assert.Contains("FortnoxState", SchemaNames("table"));
    }

    [Fact]
    public async Task Entities_InsertAndReadBack()
    {
        using var scope = _services.CreateScope();
        var now = new DateTime(2026, 1, 2, 3, 4, 5);

        var sync = await InsertAndReadAsync(scope, new FortnoxOrderSync
        {
            OrderId = 7, StoreId = 1, Status = FortnoxSyncStatus.Uploaded, DocumentStatus = FortnoxDocumentStatus.Sent,
            PaymentSyncStatus = FortnoxPaymentSyncStatus.Registered, LastSource = UploadSource.Manual,
            InvoiceNumber = "1001", InvoiceTotal = 125.5m, UploadedOnUtc = now
        });
        Assert.Equal((FortnoxSyncStatus.Uploaded, FortnoxDocumentStatus.Sent, FortnoxPaymentSyncStatus.Registered), (sync.Status, sync.DocumentStatus, sync.PaymentSyncStatus));
        Assert.Equal(("1001", 125.5m, UploadSource.Manual, now), (sync.InvoiceNumber, sync.InvoiceTotal, sync.LastSource, sync.UploadedOnUtc!.Value));
        Assert.True(sync.IsExported());

        var refund = await InsertAndReadAsync(scope, new FortnoxRefundSync
        {
            OrderId = 7, StoreId = 1, Status = FortnoxRefundStatus.Pending, RefundType = FortnoxRefundType.Partial,
            Amount = 20m, CreditInvoiceNumber = "2001", CreatedOnUtc = now, UpdatedOnUtc = now
        });
        Assert.Equal((FortnoxRefundStatus.Pending, FortnoxRefundType.Partial, 20m, "2001"), (refund.Status, refund.RefundType, refund.Amount, refund.CreditInvoiceNumber));

        var log = await InsertAndReadAsync(scope, new FortnoxLog { StoreId = 1, OrderId = 7, Message = "Uploaded", CreatedOnUtc = now });
        Assert.Equal(("Uploaded", 7, now), (log.Message, log.OrderId, log.CreatedOnUtc));

        var mapping = await InsertAndReadAsync(scope, new FortnoxTaxMapping { CustomerType = CustomerType.Business, VatCode = "MP1", Note = "EU", SalesAccount = 3001 });
        Assert.Equal((CustomerType.Business, "MP1", "EU", 3001), (mapping.CustomerType, mapping.VatCode, mapping.Note, mapping.SalesAccount));

        var state = await InsertAndReadAsync(scope, new FortnoxState { Name = FortnoxStateNames.AccessToken, StoreId = 1, Value = "token", UpdatedOnUtc = now });
        Assert.Equal((FortnoxStateNames.AccessToken, 1, "token"), (state.Name, state.StoreId, state.Value));
    }

    private static async Task<TEntity> InsertAndReadAsync<TEntity>(IServiceScope scope, TEntity entity) where TEntity : BaseEntity
    {
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<TEntity>>();
        await repository.InsertAsync(entity);
        Assert.True(entity.Id > 0);

        var stored = await repository.GetByIdAsync(entity.Id);
        Assert.NotNull(stored);
        Assert.NotSame(entity, stored);

        return stored;
    }
}
