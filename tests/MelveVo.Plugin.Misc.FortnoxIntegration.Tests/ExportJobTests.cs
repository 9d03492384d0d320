using FortnoxApi;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Customer = Nop.Core.Domain.Customers.Customer;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Stores;
using NopOrder = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The shop with the plugin connected to an in-process Fortnox stand-in, connected through the plugin's own authorization
/// </summary>
public sealed class ConnectedShop : IAsyncDisposable
{
    public IServiceScope Scope { get; private init; }
    public WebApplication Fortnox { get; private init; }
    public FortnoxStore Store => Fortnox.Services.GetRequiredService<FortnoxStore>();
    public IFortnoxIntegrationService Service => Get<IFortnoxIntegrationService>();

    public T Get<T>() => Scope.ServiceProvider.GetRequiredService<T>();

    public static async Task<ConnectedShop> StartAsync(Action<FortnoxIntegrationSettings> configure)
    {
        var fortnox = await FortnoxApiServer.StartAsync("http://127.0.0.1:0", "--FortnoxApi:RequestsPerFiveSeconds=0");
        var url = fortnox.Urls.First();
        var shop = new ConnectedShop
        {
            Fortnox = fortnox,
            Scope = PluginFixture.CreateScope(new Dictionary<string, string>
            {
                ["Fortnox:ApiUrl"] = url + "/3/", ["Fortnox:AuthorizeUrl"] = url + "/oauth-v1/auth", ["Fortnox:TokenUrl"] = url + "/oauth-v1/token"
            })
        };

        var settingService = shop.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>();
        settings.Enabled = true;
        settings.ClientId = "nop-fortnox-standin";
        settings.ClientSecret = shop.Service.EncryptSecret("standin-secret-0123456789");
        settings.Scopes = FortnoxIntegrationDefaults.DefaultScopes;
        settings.ExportTrigger = ExportTrigger.OrderPlaced;
        settings.ExportFromDateUtc = DateTime.UtcNow.AddDays(-1);
        settings.MaxUploadAttempts = 3;
        settings.UnitCode = "st";
        settings.CollectiveCustomerNumberPrefix = "CO";
        settings.DefaultModeOfPayment = "BG";
        settings.TermsOfPaymentPaid = settings.TermsOfPaymentUnpaid = "30";
        configure?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);

        var store = (await shop.Get<IStoreService>().GetAllStoresAsync()).First();
        var (code, _) = await shop.AuthorizeAsync(null);
        var (connected, error, _, _, _) = await shop.Service.CompleteAuthorizationAsync(0, store, code, null);
        Assert.True(connected, error);
        return shop;
    }

    /// <summary>
    /// Follows the plugin's authorization address (with an optional PKCE challenge) to the stand-in, which approves at once:
    /// the code its redirect gives the plugin's callback, and the redirect address
    /// </summary>
    public async Task<(string Code, string RedirectUri)> AuthorizeAsync(string codeChallenge)
    {
        var settings = await Get<ISettingService>().LoadSettingAsync<FortnoxIntegrationSettings>();
        var redirectUri = Service.GetRedirectUri((await Get<IStoreService>().GetAllStoresAsync()).First());
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = await http.GetAsync(FortnoxHttpClient.BuildAuthorizationUrl(settings.ClientId, redirectUri, settings.Scopes, "test", false, codeChallenge));
        return (QueryHelpers.ParseQuery(redirect.Headers.Location!.Query)["code"].ToString(), redirectUri);
    }

    /// <summary>
    /// Places an order of one coffee mug for a seeded customer, in the first store
    /// </summary>
    public async Task<NopOrder> PlaceOrderAsync(string email = "anna@example.com", string paymentMethod = "Payments.CheckMoneyOrder")
    {
        var customer = Get<IRepository<Customer>>().Table.First(item => item.Email == email);
        var product = Get<IRepository<Product>>().Table.First(item => item.Sku == "MUG-01");
        return await Get<IOrderProcessingService>().PlaceOrderAsync(1, customer.Id, new[] { (product.Id, 2) }, paymentMethod);
    }

    public Task<FortnoxRunResult> RunAsync() => Service.ExportOrdersAsync(null, true);

    public Task<FortnoxOrderSync> RecordAsync(NopOrder order) => Get<IFortnoxOrderSyncService>().GetByOrderIdAsync(order.Id);

    public async ValueTask DisposeAsync()
    {
        Scope.Dispose();
        await Fortnox.DisposeAsync();
    }
}

/// <summary>
/// The export and follow-up jobs: order events, the export run, payments, status, refunds, cancellations and documents
/// </summary>
public class ExportJobTests
{
    [Fact]
    public async Task OrderEvents_QueueOrdersOnTheirTrigger_ExceptExcludedPaymentMethods()
    {
        await using var shop = await ConnectedShop.StartAsync(settings =>
        {
            settings.ExportTrigger = ExportTrigger.OrderPaid;
            settings.ExcludedPaymentMethods = "Payments.Cash";
        });
        var order = await shop.PlaceOrderAsync();
        var excluded = await shop.PlaceOrderAsync(paymentMethod: "Payments.Cash");
        Assert.Null(await shop.RecordAsync(order));

        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(excluded);

        Assert.Equal(FortnoxSyncStatus.Pending, (await shop.RecordAsync(order)).Status);
        Assert.Null(await shop.RecordAsync(excluded));
    }

    [Fact]
    public async Task Run_UploadsQueuedOrderAsInvoice_ToTheCollectiveCustomer_CreatingItsArticles()
    {
        await using var shop = await ConnectedShop.StartAsync(settings => settings.ItemSyncMode = ItemSyncMode.MatchAndCreate);
        var order = await shop.PlaceOrderAsync();

        var run = await shop.RunAsync();

        Assert.Empty(run.Errors);
        Assert.Equal(1, run.Succeeded);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Uploaded, record.Status);
        var invoice = shop.Store.GetInvoice(record.InvoiceNumber);
        Assert.StartsWith("CO", invoice.CustomerNumber);
        Assert.Equal(order.OrderTotal, invoice.Total);
        Assert.NotNull(shop.Store.GetArticle("MUG-01"));
    }

    [Fact]
    public async Task Run_UploadsPaidOrderAsFortnoxOrder_PerCustomer_ThenInvoicesIt()
    {
        await using var shop = await ConnectedShop.StartAsync(settings =>
        {
            settings.CustomerMode = CustomerMode.PerCustomer;
            settings.DocumentType = DocumentType.Order;
            settings.CreateInvoiceFromOrder = true;
        });
        var order = await shop.PlaceOrderAsync("buyer@beta.example");
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);

        await shop.RunAsync();

        var record = await shop.RecordAsync(order);
        Assert.False(string.IsNullOrEmpty(record.FortnoxOrderNumber));
        Assert.False(string.IsNullOrEmpty(record.InvoiceNumber));
        var customer = shop.Store.GetCustomer(shop.Store.GetInvoice(record.InvoiceNumber).CustomerNumber);
        Assert.Equal("Beta GmbH", customer.Name);
    }

    [Fact]
    public async Task Run_RegistersAndBooksThePaymentOfAPaidOrder()
    {
        await using var shop = await ConnectedShop.StartAsync(settings =>
        {
            settings.RegisterPayments = settings.BookkeepPayments = settings.BookkeepInvoices = true;
            settings.AccountingMethod = "ACCRUAL";
        });
        var order = await shop.PlaceOrderAsync();
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);

        var run = await shop.RunAsync();

        Assert.Equal(1, run.PaymentsRegistered);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxPaymentSyncStatus.Registered, record.PaymentSyncStatus);
        Assert.True(shop.Store.ListPayments(new QueryCollection(new Dictionary<string, StringValues> { ["invoicenumber"] = record.InvoiceNumber })).Single().Booked);
        Assert.Equal(0, shop.Store.GetInvoice(record.InvoiceNumber).Balance);
    }

    [Fact]
    public async Task Run_MarksTheOrderPaid_WhenItsInvoiceIsPaidInFortnox()
    {
        await using var shop = await ConnectedShop.StartAsync(settings => settings.MarkOrdersPaid = true);
        var order = await shop.PlaceOrderAsync();
        await shop.RunAsync();
        var record = await shop.RecordAsync(order);
        shop.Store.CreatePayment(new InvoicePayment { InvoiceNumber = int.Parse(record.InvoiceNumber), Amount = order.OrderTotal, ModeOfPayment = "BG" });

        var run = await shop.RunAsync();

        Assert.Equal(1, run.OrdersMarkedPaid);
        Assert.Equal(PaymentStatus.Paid, (await shop.Get<IOrderService>().GetOrderByIdAsync(order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task Run_TurnsAPartialRefundIntoACreditInvoice()
    {
        await using var shop = await ConnectedShop.StartAsync(settings => settings.SyncRefunds = true);
        var order = await shop.PlaceOrderAsync();
        await shop.RunAsync();
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);
        await shop.Get<IOrderProcessingService>().RefundAsync(order, 50m);

        var run = await shop.RunAsync();

        Assert.Equal(1, run.RefundsCreated);
        var refund = (await shop.Get<IFortnoxOrderSyncService>().GetRefundsByOrderIdAsync(order.Id)).Single();
        var credit = shop.Store.GetInvoice(refund.CreditInvoiceNumber);
        Assert.True(credit.Credit);
        Assert.Equal(-50m, credit.Total);
    }

    [Fact]
    public async Task Run_CancelsTheInvoiceOfACancelledOrder()
    {
        await using var shop = await ConnectedShop.StartAsync(settings => settings.VoidCancelledOrders = true);
        var order = await shop.PlaceOrderAsync();
        await shop.RunAsync();
        await shop.Get<IOrderProcessingService>().SetOrderStatusAsync(order, OrderStatus.Cancelled);

        await shop.RunAsync();

        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Voided, record.Status);
        // a booked invoice can't be cancelled: it is credited in full
        var refund = (await shop.Get<IFortnoxOrderSyncService>().GetRefundsByOrderIdAsync(order.Id)).Single();
        var invoice = shop.Store.GetInvoice(record.InvoiceNumber);
        Assert.True(invoice.Cancelled == true || shop.Store.GetInvoice(refund.CreditInvoiceNumber).Total == -invoice.Total);
    }

    [Fact]
    public async Task Run_KeepsTheInvoicePdf_NotesItOnTheOrder_AndQueuesItByEmail()
    {
        await using var shop = await ConnectedShop.StartAsync(settings =>
        {
            settings.AddInvoiceToOrderNotes = true;
            settings.InvoiceEmailMode = InvoiceEmailMode.NopCommerce;
        });
        var order = await shop.PlaceOrderAsync();

        var run = await shop.RunAsync();

        Assert.Equal(1, run.DocumentsSent);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxDocumentStatus.Sent, record.DocumentStatus);
        var note = (await shop.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id)).Single(item => item.Id == record.OrderNoteId);
        Assert.True(note.DownloadId > 0);
        Assert.Contains(record.InvoiceNumber, note.Note);
        var email = shop.Get<IRepository<QueuedEmail>>().Table.Single(item => item.To == "anna@example.com");
        Assert.True(File.Exists(email.AttachmentFilePath));
    }

    [Fact]
    public async Task Run_RetriesAFailedUploadOnTheBackOff_AndAbandonsItAfterTheLastAttempt()
    {
        await using var shop = await ConnectedShop.StartAsync(settings => settings.MaxUploadAttempts = 2);
        var order = await shop.PlaceOrderAsync();
        shop.Fortnox.Services.GetRequiredService<StandInOptions>().TermsOfPayments.Clear();

        await shop.RunAsync();
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Failed, record.Status);
        Assert.True(record.NextAttemptOnUtc > DateTime.UtcNow);

        record.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await shop.Get<IFortnoxOrderSyncService>().UpdateAsync(record);
        await shop.RunAsync();

        record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Abandoned, record.Status);
        Assert.Equal(2, record.Attempts);
        Assert.Null(record.NextAttemptOnUtc);
    }

    [Fact]
    public async Task Run_AbandonsAValidationError_WithoutRetryingIt()
    {
        await using var shop = await ConnectedShop.StartAsync(null);
        var sweden = await shop.Get<ICountryService>().GetCountryByTwoLetterIsoCodeAsync("SE");
        // reverse charge for a consumer without a VAT number: the invoice builder rejects the order
        await shop.Get<IFortnoxTaxMappingService>().InsertAsync(new FortnoxTaxMapping
            { CountryId = sweden.Id, CustomerType = CustomerType.Any, VatType = FortnoxIntegrationDefaults.VatTypeEuReversed });
        var order = await shop.PlaceOrderAsync();

        await shop.RunAsync();
        var run = await shop.RunAsync();

        Assert.Equal(0, run.Processed);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Abandoned, record.Status);
        Assert.Equal(1, record.Attempts);
        Assert.Null(record.NextAttemptOnUtc);
        Assert.Contains("VAT number", record.LastError);
    }

    [Fact]
    public async Task Run_StopsWhenTheConnectionIsLost_AndKeepsTheOrderQueued()
    {
        await using var shop = await ConnectedShop.StartAsync(null);
        var order = await shop.PlaceOrderAsync();
        shop.Fortnox.Services.GetRequiredService<OAuthServer>().ExpireAccessTokens();
        shop.Fortnox.Services.GetRequiredService<StandInOptions>().ClientSecret = "changed";

        var run = await shop.RunAsync();

        Assert.NotEmpty(run.Errors);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Pending, record.Status);
        Assert.Equal(0, record.Attempts);
    }
}
