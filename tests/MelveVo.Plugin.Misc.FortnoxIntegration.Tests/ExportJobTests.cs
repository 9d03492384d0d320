/*
 * Exercises the plugin's export and follow-up run against a shop connected to the in-process
 * Fortnox server. Each test starts its own shop, configured through the StartConnectedAsync
 * settings callback and disposed at the end. A test places orders and moves them through
 * nopCommerce order processing (paid, refunded, cancelled), then runs the export with RunAsync. It
 * then checks both the plugin's sync record for the order and the documents the Fortnox server
 * holds. The run's counters (processed, payments registered, orders marked paid, refunds,
 * documents sent) are asserted too, so any change to what a run counts shows up here.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using FortnoxApi;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The export and follow-up jobs: order events, the export run, payments, status, refunds, cancellations and documents
/// </summary>
public class ExportJobTests
{
    [Fact]
    public async Task OrderEvents_QueueOrdersOnTheirTrigger_ExceptExcludedPaymentMethods()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings =>
        {
            settings.ExportTrigger = ExportTrigger.OrderPaid;
            settings.ExcludedPaymentMethods = "Payments.Cash";
        });
        var order = await shop.PlaceOrderAsync();
        var excluded = await shop.PlaceOrderAsync(paymentMethod: "Payments.Cash");
        // With the OrderPaid trigger, a freshly placed order has no sync record yet.
        Assert.Null(await shop.RecordAsync(order));

        // Marking both orders paid queues the regular order as Pending, while the order paid with
        // the excluded method gets no record.
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(excluded);

        Assert.Equal(FortnoxSyncStatus.Pending, (await shop.RecordAsync(order)).Status);
        Assert.Null(await shop.RecordAsync(excluded));
    }

    [Fact]
    public async Task RunNow_UploadsQueuedOrderAsInvoice_ToTheCollectiveCustomer_CreatingItsArticles()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings => settings.ItemSyncMode = ItemSyncMode.MatchAndCreate);
        var order = await shop.PlaceOrderAsync();

        // the export task, as the host's task runner runs it: "Run now" on the admin home
        var home = await shop.OpenAsync("/Admin");
        // Finds the plugin's scheduled task row on the admin home by its first cell matching
        // TaskName and submits that row's run form.
        var task = home.QuerySelectorAll("tr").Single(row => row.FirstElementChild!.TextContent == FortnoxIntegrationDefaults.TaskName);
        var page = await shop.FollowAsync(await shop.SubmitAsync(task.QuerySelector<IHtmlFormElement>("form")!));

        Assert.NotEmpty(ShopHost.Notifications(page, "Success"));
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Uploaded, record.Status);
        var invoice = shop.Store.GetInvoice(record.InvoiceNumber);
        // The invoice goes to the collective customer, whose number starts with CO, and its total
        // must equal the order total.
        Assert.StartsWith("CO", invoice.CustomerNumber);
        Assert.Equal(order.OrderTotal, invoice.Total);
        // MatchAndCreate lets the run create the missing article.
        Assert.NotNull(shop.Store.GetArticle("MUG-01"));
    }

    [Fact]
    public async Task ExportNow_ReportsTheWarningsOfAFreshUpload()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings => settings.ItemSyncMode = ItemSyncMode.MatchExisting);
        var order = await shop.PlaceOrderAsync();

        // ExportOrderManuallyAsync uploads at once and returns the record and the upload result;
        // with MatchExisting the article isn't created, so the upload succeeds but lists MUG-01
        // among its warnings.
        var (record, result) = await shop.Service.ExportOrderManuallyAsync(order.Id);

        Assert.Equal(FortnoxSyncStatus.Uploaded, record.Status);
        Assert.Equal(FortnoxUploadResult.UploadOutcome.UploadedWithWarnings, result.Outcome);
        Assert.Contains("MUG-01", result.Warnings);
    }

    [Fact]
    public async Task Run_UploadsPaidOrderAsFortnoxOrder_PerCustomer_ThenInvoicesIt()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings =>
        {
            settings.CustomerMode = CustomerMode.PerCustomer;
            settings.DocumentType = DocumentType.Order;
            settings.CreateInvoiceFromOrder = true;
        });
        // PerCustomer mode makes a customer from the buyer, and the Fortnox order is uploaded
        // first and then invoiced, so the record holds both numbers.
        var order = await shop.PlaceOrderAsync("buyer@beta.example");
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);

        await shop.RunAsync();

        var record = await shop.RecordAsync(order);
        Assert.False(string.IsNullOrEmpty(record.FortnoxOrderNumber));
        Assert.False(string.IsNullOrEmpty(record.InvoiceNumber));
        // The invoice's customer is looked up by number, to check that it was made from the
        // buyer's company and not the collective customer.
        var customer = shop.Store.GetCustomer(shop.Store.GetInvoice(record.InvoiceNumber).CustomerNumber);
        Assert.Equal("Beta GmbH", customer.Name);
    }

    [Fact]
    public async Task Run_RegistersAndBooksThePaymentOfAPaidOrder()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings =>
        {
            // Turns on payment registration and bookkeeping for payments and invoices under
            // ACCRUAL accounting.
            settings.RegisterPayments = settings.BookkeepPayments = settings.BookkeepInvoices = true;
            settings.AccountingMethod = "ACCRUAL";
        });
        var order = await shop.PlaceOrderAsync();
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);

        var run = await shop.RunAsync();

        Assert.Equal(1, run.PaymentsRegistered);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxPaymentSyncStatus.Registered, record.PaymentSyncStatus);
        // The payment registered for the invoice is found by invoicenumber; it must be booked and
        // must leave the invoice at a zero balance.
        Assert.True(shop.Store.ListPayments(new QueryCollection(new Dictionary<string, StringValues> { ["invoicenumber"] = record.InvoiceNumber })).Single().Booked);
        Assert.Equal(0, shop.Store.GetInvoice(record.InvoiceNumber).Balance);
    }

    [Fact]
    public async Task Run_MarksTheOrderPaid_WhenItsInvoiceIsPaidInFortnox()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings => settings.MarkOrdersPaid = true);
        var order = await shop.PlaceOrderAsync();
        await shop.RunAsync();
        var record = await shop.RecordAsync(order);
        // The invoice is paid in Fortnox directly, with a payment of the full order total.
        var payment = shop.Store.CreatePayment(new InvoicePayment { InvoiceNumber = int.Parse(record.InvoiceNumber), Amount = order.OrderTotal, ModeOfPayment = "BG" });
        // the payment list lags behind the paid invoice at first: the order is left as it is, and checked again
        payment.Amount = 0;
        // While the payment shows 0, the run must mark nothing paid and leave the order for a
        // later run.
        Assert.Equal(0, (await shop.RunAsync()).OrdersMarkedPaid);
        payment.Amount = order.OrderTotal;

        // With the amount restored, the next run marks the order paid in nopCommerce.
        var run = await shop.RunAsync();

        Assert.Equal(1, run.OrdersMarkedPaid);
        Assert.Equal(PaymentStatus.Paid, (await shop.Get<IOrderService>().GetOrderByIdAsync(order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task Run_TurnsAPartialRefundIntoACreditInvoice()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings => settings.SyncRefunds = true);
        var order = await shop.PlaceOrderAsync();
        // The order is exported before it is paid and partly refunded, so the refund follows an
        // existing invoice.
        await shop.RunAsync();
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);
        await shop.Get<IOrderProcessingService>().RefundAsync(order, 50m);

        var run = await shop.RunAsync();

        Assert.Equal(1, run.RefundsCreated);
        // The order's single refund record links to a credit invoice of -50, which is the refunded
        // amount.
        var refund = (await shop.Get<IFortnoxOrderSyncService>().GetRefundsByOrderIdAsync(order.Id)).Single();
        var credit = shop.Store.GetInvoice(refund.CreditInvoiceNumber);
        Assert.True(credit.Credit);
        Assert.Equal(-50m, credit.Total);
    }

    [Fact]
    public async Task Run_CancelsTheInvoiceOfACancelledOrder()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings => settings.VoidCancelledOrders = true);
        var order = await shop.PlaceOrderAsync();
        await shop.RunAsync();
        // Cancelling after the export leaves VoidCancelledOrders an existing invoice to act on.
        await shop.Get<IOrderProcessingService>().SetOrderStatusAsync(order, OrderStatus.Cancelled);

        await shop.RunAsync();

        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Voided, record.Status);
        // a booked invoice can't be cancelled: it is credited in full
        var refund = (await shop.Get<IFortnoxOrderSyncService>().GetRefundsByOrderIdAsync(order.Id)).Single();
        var invoice = shop.Store.GetInvoice(record.InvoiceNumber);
        // The full credit mirrors the invoice: its total is the invoice total negated.
        Assert.Equal(-invoice.Total, shop.Store.GetInvoice(refund.CreditInvoiceNumber).Total);
    }

    [Fact]
    public async Task Run_KeepsTheInvoicePdf_NotesItOnTheOrder_AndQueuesItByEmail()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings =>
        {
            settings.AddInvoiceToOrderNotes = true;
            settings.InvoiceEmailMode = InvoiceEmailMode.NopCommerce;
            settings.ExcludedPaymentMethods = "Payments.Cash";
        });
        // an order that is not exported comes first, so the order's number is not its invoice's
        await shop.PlaceOrderAsync(paymentMethod: "Payments.Cash");
        var order = await shop.PlaceOrderAsync();

        var run = await shop.RunAsync();

        // One document is sent; the record keeps the id of the note it added, and that note has a
        // download attached and ends with the order's custom number.
        Assert.Equal(1, run.DocumentsSent);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxDocumentStatus.Sent, record.DocumentStatus);
        var note = (await shop.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id)).Single(item => item.Id == record.OrderNoteId);
        Assert.True(note.DownloadId > 0);
        Assert.NotEqual(order.CustomOrderNumber, record.InvoiceNumber);
        Assert.EndsWith($"order {order.CustomOrderNumber}.", note.Note);
        // The invoice email is queued for the billing address, with an attachment file that exists
        // on disk and the subject of the plugin's email template.
        var email = shop.Get<IRepository<QueuedEmail>>().Table.Single(item => item.To == "anna@example.com");
        Assert.True(File.Exists(email.AttachmentFilePath));
        var template = (await shop.Get<IMessageTemplateService>().GetMessageTemplatesByNameAsync(Messages.EmailTemplateName)).Single();
        Assert.Equal(template.Subject, email.Subject);
    }

    [Fact]
    public async Task Run_RetriesAFailedUploadOnTheBackOff_AndAbandonsItAfterTheLastAttempt()
    {
        await using var shop = await ShopHost.StartConnectedAsync(settings => settings.MaxUploadAttempts = 2);
        var order = await shop.PlaceOrderAsync();
        // Empties the server's terms-of-payment list, which the test expects to make every upload
        // attempt fail.
        shop.Fortnox.Services.GetRequiredService<StandInOptions>().TermsOfPayments.Clear();

        await shop.RunAsync();
        var record = await shop.RecordAsync(order);
        // After the first failure, the record waits for a back-off time in the future.
        Assert.Equal(FortnoxSyncStatus.Failed, record.Status);
        Assert.True(record.NextAttemptOnUtc > DateTime.UtcNow);

        // Moving the next attempt into the past lets the second run retry without waiting out the
        // back-off.
        record.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await shop.Get<IFortnoxOrderSyncService>().UpdateAsync(record);
        await shop.RunAsync();

        record = await shop.RecordAsync(order);
        // The second failure reaches MaxUploadAttempts of 2, so the record is abandoned and no
        // further attempt is planned.
        Assert.Equal(FortnoxSyncStatus.Abandoned, record.Status);
        Assert.Equal(2, record.Attempts);
        Assert.Null(record.NextAttemptOnUtc);
    }

    [Fact]
    public async Task Run_AbandonsAValidationError_WithoutRetryingIt()
    {
        await using var shop = await ShopHost.StartConnectedAsync(null);
        var sweden = await shop.Get<ICountryService>().GetCountryByTwoLetterIsoCodeAsync("SE");
        // reverse charge for a consumer without a VAT number: the invoice builder rejects the order
        await shop.Get<IFortnoxTaxMappingService>().InsertAsync(new FortnoxTaxMapping
            { CountryId = sweden.Id, CustomerType = CustomerType.Any, VatType = FortnoxIntegrationDefaults.VatTypeEuReversed });
        var order = await shop.PlaceOrderAsync();

        // Two runs: the first fails validation, and the second must skip the abandoned order.
        await shop.RunAsync();
        var run = await shop.RunAsync();

        // The second run processes nothing and Attempts stays 1, so a validation error is never
        // retried; LastError keeps the builder's message about the missing VAT number.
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
        await using var shop = await ShopHost.StartConnectedAsync(null);
        var order = await shop.PlaceOrderAsync();
        // Expiring the tokens and changing the client secret makes the token refresh fail, so the
        // run cannot reach Fortnox at all.
        shop.Fortnox.Services.GetRequiredService<OAuthServer>().ExpireAccessTokens();
        shop.Fortnox.Services.GetRequiredService<StandInOptions>().ClientSecret = "changed";

        var run = await shop.RunAsync();

        // The run reports errors, but the order stays Pending with no attempt counted, so a lost
        // connection doesn't use up retries.
        Assert.NotEmpty(run.Errors);
        var record = await shop.RecordAsync(order);
        Assert.Equal(FortnoxSyncStatus.Pending, record.Status);
        Assert.Equal(0, record.Attempts);
    }
}
