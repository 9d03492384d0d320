/*
 * Checks the plugin's record services against a fresh shop database: which order-sync records are
 * due for upload or awaiting an invoice, which log entries are written, cut and purged, how a tax
 * mapping is chosen and kept current after inserts and updates, and how per-store state values
 * fall back to store 0. Each test seeds rows through the repositories or the services themselves,
 * then asserts only on what the service under test returns.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The plugin's record services (order sync, log, tax mappings, state) over a fresh SQLite file
/// </summary>
public class RecordServiceTests
{
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    #region Order sync

    [Fact]
    public async Task GetDueAsync_TakesPendingAndFailedRecordsOfTheStoreWhoseRetryTimeHasCome()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var repository = Get<IRepository<FortnoxOrderSync>>(scope);
        var now = DateTime.UtcNow;
        // AddAsync pre-increments this counter, so the records get order ids 101, 102 and so on,
        // one per record.
        var orderId = 100;

        async Task<FortnoxOrderSync> AddAsync(int storeId, FortnoxSyncStatus status, DateTime? nextAttemptOnUtc, int attempts = 0)
        {
            var record = new FortnoxOrderSync { OrderId = ++orderId, StoreId = storeId, Status = status, NextAttemptOnUtc = nextAttemptOnUtc, Attempts = attempts };
            await repository.InsertAsync(record);
            return record;
        }

        // Of the six store records, only the pending one with no next attempt and the failed one
        // whose retry came 5 minutes ago should be due. The failed one retrying in 30 minutes is
        // not yet due, the abandoned and uploaded ones are excluded by status, and the pending one
        // belongs to store 2.
        var dueNow = await AddAsync(1, FortnoxSyncStatus.Pending, null);
        var retryDue = await AddAsync(1, FortnoxSyncStatus.Failed, now.AddMinutes(-5), 1);
        await AddAsync(1, FortnoxSyncStatus.Failed, now.AddMinutes(30), 1);
        await AddAsync(1, FortnoxSyncStatus.Abandoned, null, 5);
        await AddAsync(1, FortnoxSyncStatus.Uploaded, null);
        await AddAsync(2, FortnoxSyncStatus.Pending, null);

        // The same now that the retry times were built from is passed, so the minus 5 and plus 30
        // minute offsets fall on either side of it.
        var due = await Get<IFortnoxOrderSyncService>(scope).GetDueAsync(1, now, 50);

        // Ids are sorted before comparing, so the order in which the service returns records does
        // not matter.
        Assert.Equal(new[] { dueNow.Id, retryDue.Id }, due.Select(record => record.Id).OrderBy(id => id));
    }

    [Fact]
    public async Task GetOrdersAwaitingInvoiceAsync_TakesUninvoicedFortnoxOrdersOfPaidOrdersWithAttemptsLeft()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var orders = Get<IRepository<Order>>(scope);
        var records = Get<IRepository<FortnoxOrderSync>>(scope);

        async Task<FortnoxOrderSync> AddAsync(PaymentStatus paymentStatus, int attempts, string invoiceNumber = null)
        {
            // Each record gets its own order, so every record carries its own payment status.
            var order = new Order { StoreId = 1, PaymentStatus = paymentStatus, CreatedOnUtc = DateTime.UtcNow };
            await orders.InsertAsync(order);
            var record = new FortnoxOrderSync
            {
                OrderId = order.Id, StoreId = 1, Status = FortnoxSyncStatus.Uploaded, DocumentType = DocumentType.Order,
                FortnoxOrderNumber = $"O{order.Id}", InvoiceNumber = invoiceNumber, Attempts = attempts
            };
            await records.InsertAsync(record);
            return record;
        }

        // Only this paid order with one attempt should qualify: 3 attempts equals the limit of 3
        // passed below, the pending-payment order is unpaid, and the order holding invoice number
        // "5001" is already invoiced.
        var awaiting = await AddAsync(PaymentStatus.Paid, 1);
        await AddAsync(PaymentStatus.Paid, 3);
        await AddAsync(PaymentStatus.Pending, 0);
        await AddAsync(PaymentStatus.Paid, 0, "5001");

        // The arguments are store 1, the current time, the attempt limit 3 and 50.
        var result = await Get<IFortnoxOrderSyncService>(scope).GetOrdersAwaitingInvoiceAsync(1, DateTime.UtcNow, 3, 50);

        Assert.Equal(awaiting.Id, Assert.Single(result).Id);
    }

    #endregion

    #region Log

    [Fact]
    public async Task LogAsync_WritesOnlyTheLevelsTheLogModeKeeps_AndCutsTheDetails()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var logService = Get<IFortnoxLogService>(scope);
        // These settings are built in memory and passed straight to LogAsync, so changing LogMode
        // further down takes effect on the next call without saving.
        var settings = new FortnoxIntegrationSettings { LogMode = IntegrationLogMode.WarningsAndErrors };
        // The details are 10 characters longer than the maximum, so the stored text must lose
        // exactly those 10.
        var details = new string('x', FortnoxIntegrationDefaults.MaxLoggedDetailsLength + 10);

        // Under WarningsAndErrors the success entry is dropped and the warning kept; under
        // ErrorsOnly the second warning is dropped and the error kept, leaving "warning" and
        // "error".
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Success, "uploaded", orderId: 42);
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Warning, "warning", details, 42);
        settings.LogMode = IntegrationLogMode.ErrorsOnly;
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Warning, "warning", orderId: 42);
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Error, "error", orderId: 42);

        var entries = await logService.SearchAsync(orderId: 42);
        Assert.Equal(new[] { "error", "warning" }, entries.Select(entry => entry.Message).OrderBy(message => message));
        // The kept warning's details are stored at exactly MaxLoggedDetailsLength.
        Assert.Equal(FortnoxIntegrationDefaults.MaxLoggedDetailsLength, entries.Single(entry => entry.Message == "warning").Details.Length);
        Assert.Equal(2, await logService.CountByOrderAsync(42));
    }

    [Fact]
    public async Task DeleteOldRecordsAsync_DeletesEntriesOlderThanTheRetentionDays()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var settingService = Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>();
        // With 7 retention days, the entry dated 8 days ago must go and the one dated 1 day ago
        // must stay.
        settings.LogRetentionDays = 7;
        await settingService.SaveSettingAsync(settings, x => x.LogRetentionDays);
        var repository = Get<IRepository<FortnoxLog>>(scope);
        await repository.InsertAsync(new FortnoxLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-8) });
        await repository.InsertAsync(new FortnoxLog { Message = "recent", CreatedOnUtc = DateTime.UtcNow.AddDays(-1) });
        var logService = Get<IFortnoxLogService>(scope);

        // DeleteOldRecordsAsync takes no argument, so it reads the retention days from the saved
        // settings.
        await logService.DeleteOldRecordsAsync();

        Assert.Equal("recent", Assert.Single(await logService.SearchAsync()).Message);
    }

    #endregion

    #region Tax mappings

    [Fact]
    public async Task ResolveAsync_PrefersCountryThenCustomerTypeThenStore()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var service = Get<IFortnoxTaxMappingService>(scope);
        const int sweden = 1, norway = 2;
        // Fields a mapping leaves unset match any value, as the catch-all "ANY" row matching
        // Norway shows.
        await service.InsertAsync(new FortnoxTaxMapping { VatCode = "ANY" });
        await service.InsertAsync(new FortnoxTaxMapping { CountryId = sweden, VatCode = "SE" });
        await service.InsertAsync(new FortnoxTaxMapping { CountryId = sweden, CustomerType = CustomerType.Business, VatCode = "SE-B" });
        await service.InsertAsync(new FortnoxTaxMapping { StoreId = 2, CountryId = sweden, CustomerType = CustomerType.Business, VatCode = "S2-SE-B" });

        // Store 1 with a Swedish business customer: "SE-B" matches country and type and beats "SE"
        // and "ANY", while the store 2 row does not apply. In store 2 the store-specific row wins;
        // a non-business customer skips both business rows and gets "SE"; Norway matches only
        // "ANY".
        Assert.Equal("SE-B", (await service.ResolveAsync(1, sweden, true)).VatCode);
        Assert.Equal("S2-SE-B", (await service.ResolveAsync(2, sweden, true)).VatCode);
        Assert.Equal("SE", (await service.ResolveAsync(1, sweden, false)).VatCode);
        Assert.Equal("ANY", (await service.ResolveAsync(1, norway, true)).VatCode);
    }

    [Fact]
    public async Task ResolveAsync_SeesInsertsAndUpdatesAfterCaching()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var service = Get<IFortnoxTaxMappingService>(scope);
        // The empty lookup comes first, so if that null result stayed cached, the next assertion
        // would fail.
        Assert.Null(await service.ResolveAsync(1, 5, false));

        var mapping = new FortnoxTaxMapping { CountryId = 5, VatCode = "EU" };
        await service.InsertAsync(mapping);
        Assert.Equal("EU", (await service.ResolveAsync(1, 5, false))?.VatCode);

        // The same entity is changed and updated, so the next resolve must return the new code
        // instead of the earlier "EU".
        mapping.VatCode = "EXP";
        await service.UpdateAsync(mapping);
        Assert.Equal("EXP", (await service.ResolveAsync(1, 5, false)).VatCode);
    }

    #endregion

    #region State

    [Fact]
    public async Task StateValues_AreReadPerStoreWithFallbackToStoreZero_AndDeleted()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var service = Get<IFortnoxStateService>(scope);
        // Store 0 holds the shared value; store 1 overrides it.
        await service.SetValueAsync(FortnoxStateNames.AccessToken, "shared", 0);
        await service.SetValueAsync(FortnoxStateNames.AccessToken, "store1", 1);

        // Store 2 has no value of its own: GetValueAsync returns the shared one only when asked
        // to, and null otherwise, while LoadSettingsAsync falls back to store 0 by itself.
        Assert.Equal("store1", await service.GetValueAsync<string>(FortnoxStateNames.AccessToken, 1));
        Assert.Equal("shared", await service.GetValueAsync<string>(FortnoxStateNames.AccessToken, 2, loadSharedValueIfNotFound: true));
        Assert.Null(await service.GetValueAsync<string>(FortnoxStateNames.AccessToken, 2));
        Assert.Equal("shared", (await service.LoadSettingsAsync(2)).AccessToken);

        // Only store 1's value is deleted; store 0's shared value stays and is what
        // LoadSettingsAsync(1) then returns.
        await service.DeleteValuesAsync(1, FortnoxStateNames.AccessToken);

        Assert.False(await service.ValueExistsAsync(FortnoxStateNames.AccessToken, 1));
        Assert.Equal("shared", (await service.LoadSettingsAsync(1)).AccessToken);
    }

    #endregion
}
