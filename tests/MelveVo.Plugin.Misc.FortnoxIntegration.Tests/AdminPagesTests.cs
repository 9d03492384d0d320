/*
 * Drives the plugin's admin pages as a browser would: pages come from the shared ShopHost as
 * parsed AngleSharp documents, forms found by CSS selector are sent with SubmitAsync, and
 * FollowAsync loads the page a redirect points to. Most tests check the outcome both in the
 * returned HTML or JSON and through the plugin's own services, fetched from the host with Get.
 * xUnit hands the same ShopHost to every test of the class, so orders, sync records and log
 * entries written by one test are still there for the next. The log test narrows each of its
 * searches to its own order id, so entries from other tests are not counted.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The admin pages as the admin uses them in the host: tax mappings, the order widgets and their actions, the Log and State
/// pages, the admin menu and the system warnings; one shop for the class, exporting only on request
/// </summary>
public class AdminPagesTests : IClassFixture<ShopHost>
{
    private readonly ShopHost _shop;

    public AdminPagesTests(ShopHost shop)
    {
        _shop = shop;
    }

    #region Utilities

    /// <summary>
    /// Connects the shop through the callback with export set to Manual, so a placed or paid order
    /// waits for a button, and with refunds synced, which the refund step of the order block test
    /// needs.
    /// </summary>
    private Task ConnectAsync() => _shop.ConnectAsync(settings =>
    {
        settings.ExportTrigger = ExportTrigger.Manual;
        settings.SyncRefunds = true;
    });

    /// <summary>
    /// Places an order through the host and marks it paid with nopCommerce's order processing
    /// service, then returns that same Order object.
    /// </summary>
    private async Task<Order> PlacePaidOrderAsync()
    {
        var order = await _shop.PlaceOrderAsync();
        await _shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);
        return order;
    }

    /// <summary>
    /// Gives the first form that matches the selector, or throws with the selector in the message,
    /// so a wrong selector fails here rather than as a null inside SubmitAsync or Fill.
    /// </summary>
    private static IHtmlFormElement Form(IHtmlDocument page, string selector) => page.QuerySelector<IHtmlFormElement>(selector) ?? throw new InvalidOperationException($"No form {selector}.");

    /// <summary>
    /// Clicks one of the order block's action buttons: the order page again
    /// </summary>
    private async Task<IHtmlDocument> ClickAsync(IHtmlDocument orderPage, string action) =>
        await _shop.FollowAsync(await _shop.SubmitAsync(Form(orderPage, $"#fortnox-order-block form[action*='/{action}/']")));

    /// <summary>
    /// Fetches, with the host's browser client, the bytes behind the first order-block link whose
    /// href contains /link/; if there is no such link, reading Href on null throws.
    /// </summary>
    private async Task<byte[]> DownloadAsync(IHtmlDocument page, string link) =>
        await _shop.Browser.GetByteArrayAsync(page.QuerySelector<IHtmlAnchorElement>($"#fortnox-order-block a[href*='/{link}/']")!.Href);

    #endregion

    [Fact]
    public async Task TaxMappings_AreCreatedListedEditedAndDeleted_AndAnEmptyOneIsRefused()
    {
        var list = await _shop.OpenAsync(Constants.Routes.TaxMapping);
        // Reads the current rows by submitting the list page's search form, which answers with
        // JSON; the list page is loaded only once, but each submit asks the database again.
        async Task<IList<FortnoxTaxMappingModel>> RowsAsync() =>
            (await ShopHost.JsonAsync<FortnoxTaxMappingListModel>(await _shop.SubmitAsync(Form(list, "#tax-mappings-search")))).Data.ToList();
        // The create page is opened through the list's link that ends in /Create, not through a
        // fixed path.
        var create = await _shop.OpenAsync(list.QuerySelector<IHtmlAnchorElement>("a[href$='/Create']")!.Href);

        // Saving the untouched create form must return a page with a validation summary and store
        // nothing; the create document keeps its empty form, which is filled in below.
        var refused = await _shop.FollowAsync(await _shop.SubmitAsync(Form(create, "form[action$='/Create']"), "save"));
        Assert.NotNull(refused.QuerySelector(".validation-summary-errors"));
        Assert.Empty(await RowsAsync());

        var form = Form(create, "form[action$='/Create']");
        ShopHost.Fill(form, ("VatType", FortnoxIntegrationDefaults.VatTypeEu), ("SalesAccount", "3108"));
        // A valid save redirects to the list, and the Location header is checked before anything
        // follows it.
        Assert.EndsWith(Constants.Routes.TaxMapping, (await _shop.SubmitAsync(form, "save")).Headers.Location!.ToString());
        var row = Assert.Single(await RowsAsync());
        // The tuple checks both fields in one assertion; the account typed as the text 3108 must
        // come back as the number 3108.
        Assert.Equal((FortnoxIntegrationDefaults.VatTypeEu, 3108), (row.VatType, row.SalesAccount));

        var edit = await _shop.OpenAsync($"/Admin/FortnoxIntegrationTaxMapping/Edit/{row.Id}");
        form = Form(edit, "form[action*='/Edit']");
        ShopHost.Fill(form, ("VatType", FortnoxIntegrationDefaults.VatTypeExport), ("SalesAccount", "3105"));
        await _shop.FollowAsync(await _shop.SubmitAsync(form, "save"));
        row = Assert.Single(await RowsAsync());
        Assert.Equal((FortnoxIntegrationDefaults.VatTypeExport, 3105), (row.VatType, row.SalesAccount));

        // The delete form sits on the edit page with the row id at the end of its action, and the
        // edit document loaded before the save still contains it.
        await _shop.FollowAsync(await _shop.SubmitAsync(Form(edit, $"form[action$='/Delete/{row.Id}']")));
        Assert.Empty(await RowsAsync());
    }

    [Fact]
    public async Task OrderBlock_ShowsTheSyncedOrder_AndEachOfItsActionsDoesItsJob()
    {
        await ConnectAsync();
        var order = await PlacePaidOrderAsync();
        var syncService = _shop.Get<IFortnoxOrderSyncService>();
        // The host's order page carries the plugin's block under #fortnox-order-block; each
        // ClickAsync below returns the page after the redirect, and that page is the one the next
        // click uses.
        var page = await _shop.OpenAsync($"/Admin/Order/Edit/{order.Id}");

        page = await ClickAsync(page, "ExportOrder");
        var record = await syncService.GetByOrderIdAsync(order.Id);
        Assert.True(record.HasInvoice());
        // The invoice number must fill a whole cell of the block, since the cell text is compared
        // for equality.
        Assert.Contains(page.QuerySelectorAll("#fortnox-order-block td"), cell => cell.TextContent == record.InvoiceNumber);

        page = await ClickAsync(page, "RefreshStatus");
        Assert.NotEmpty(ShopHost.Notifications(page, "Success"));

        page = await ClickAsync(page, "RegisterPayment");
        Assert.Equal(FortnoxPaymentSyncStatus.Registered, (await syncService.GetByOrderIdAsync(order.Id)).PaymentSyncStatus);

        page = await ClickAsync(page, "SendDocument");
        Assert.NotNull((await syncService.GetByOrderIdAsync(order.Id)).DocumentSentOnUtc);

        // A PDF file starts with the four ASCII bytes %PDF, so the first four bytes show that the
        // link serves a PDF and not, for example, an HTML page.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(await DownloadAsync(page, "InvoicePdf"), 0, 4));

        // a partial refund from the host's order page, then sent from the block
        var refund = ShopHost.Fill(Form(page, "form:has(input[name='amount'])"), ("amount", "50"));
        page = await _shop.FollowAsync(await _shop.SubmitAsync(refund));
        page = await ClickAsync(page, "SendRefund");
        // The single refund of 50 must give exactly one refund record, and after SendRefund that
        // record must carry a credit invoice number.
        var credit = Assert.Single(await syncService.GetRefundsByOrderIdAsync(order.Id)).CreditInvoiceNumber;
        Assert.False(string.IsNullOrEmpty(credit));
        // StartsWith rather than equality, because the cell that begins with the credit invoice
        // number may hold more text after it.
        Assert.Contains(page.QuerySelectorAll("#fortnox-order-block td"), cell => cell.TextContent.StartsWith(credit));
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(await DownloadAsync(page, "CreditInvoicePdf"), 0, 4));
    }

    [Fact]
    public async Task OrderButton_ExportsTheOrder_AndIsGoneOnceItIsExported()
    {
        await ConnectAsync();
        var order = await PlacePaidOrderAsync();
        // The selector for the form the plugin places in the order-details-buttons widget zone; it
        // is used first to submit the form and at the end to check that the form is gone.
        var buttons = $".widget-zone[data-zone='{AdminWidgetZones.OrderDetailsButtons}'] form";
        var page = await _shop.OpenAsync($"/Admin/Order/Edit/{order.Id}");

        var result = await _shop.SubmitAsync(Form(page, buttons));

        // The submit must redirect back to the same order page, which is checked on the Location
        // header before the redirect is followed.
        Assert.EndsWith($"/Admin/Order/Edit/{order.Id}", result.Headers.Location!.ToString());
        page = await _shop.FollowAsync(result);
        Assert.NotEmpty(ShopHost.Notifications(page, "Success"));
        Assert.True((await _shop.RecordAsync(order)).IsExported());
        // Once the record counts as exported, the page no longer renders the button's form.
        Assert.Null(page.QuerySelector(buttons));
    }

    [Fact]
    public async Task ListButton_QueuesTheSelectedOrders()
    {
        await ConnectAsync();
        var first = await PlacePaidOrderAsync();
        var second = await PlacePaidOrderAsync();
        var notSelected = await PlacePaidOrderAsync();
        var page = await _shop.OpenAsync("/Admin/Order/List");

        // as the button's script does: the orders checked on the list, as selectedIds of its form
        var form = Form(page, "#fortnox-queue-orders");
        // Each id gets its own hidden input named selectedIds, so the form posts that name twice,
        // once per order, and the third order gets no input.
        foreach (var id in new[] { first.Id, second.Id })
        {
            var input = (IHtmlInputElement)page.CreateElement("input");
            input.Type = "hidden";
            input.Name = "selectedIds";
            input.Value = id.ToString();
            form.AppendChild(input);
        }
        await _shop.FollowAsync(await _shop.SubmitAsync(form));

        var records = await _shop.Get<IFortnoxOrderSyncService>().GetByOrderIdsAsync(new[] { first.Id, second.Id, notSelected.Id });
        // Only the two selected orders may have a Pending record; OrderBy gives a fixed order to
        // compare against, whatever order GetByOrderIdsAsync returns.
        Assert.Equal(new[] { first.Id, second.Id }, records.Where(record => record.Status == FortnoxSyncStatus.Pending).Select(record => record.OrderId).OrderBy(id => id));
    }

    [Fact]
    public async Task EveryMenuEntry_OpensItsPage()
    {
        var home = await _shop.OpenAsync("/Admin");

        // The plugin's menu entries are taken as the links under the first h2 of the admin home
        // whose path contains FortnoxIntegration; PathName leaves out the host and the query.
        var entries = home.QuerySelectorAll<IHtmlAnchorElement>("h2:first-of-type + ul a").Select(link => link.PathName).Where(path => path.Contains("FortnoxIntegration")).ToList();

        // Order() sorts the paths, so the menu order does not matter, but the expected array must
        // itself be written in sorted order of the route strings.
        Assert.Equal(new[] { Constants.Routes.Log, Constants.Routes.Configure, Constants.Routes.State, Constants.Routes.TaxMapping }, entries.Order());
        // Each entry must open a page that has an h1, a sign that the page rendered.
        foreach (var entry in entries)
            Assert.NotNull((await _shop.OpenAsync(entry)).QuerySelector("h1"));
    }

    [Fact]
    public async Task LogPage_Filters_ShowsDetails_DeletesSelected_AndClears()
    {
        var logService = _shop.Get<IFortnoxLogService>();
        var settings = new FortnoxIntegrationSettings { LogMode = IntegrationLogMode.All };
        // Every search below filters on this fixed order id, so log entries that other tests wrote
        // for other orders don't appear.
        const int orderId = 4242;
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Error, "Export failed", "the details", orderId);
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Success, "Exported", orderId: orderId);
        await logService.LogAsync(settings, 1, FortnoxLogType.Connection, FortnoxLogLevel.Success, "Connected", orderId: orderId);
        var page = await _shop.OpenAsync(Constants.Routes.Log);

        // Fills the log search form with the fixed order id and the given level id and reads back
        // the JSON list; the same log page document serves every search.
        async Task<IList<FortnoxLogModel>> SearchAsync(string logLevelId = "0")
        {
            var search = ShopHost.Fill(Form(page, "#log-search"), ("OrderId", orderId.ToString()), ("LogLevelId", logLevelId));
            return (await ShopHost.JsonAsync<FortnoxLogListModel>(await _shop.SubmitAsync(search))).Data.ToList();
        }

        // Filtering on the Error level must leave only the failed export out of the three entries.
        var error = Assert.Single(await SearchAsync(((int)FortnoxLogLevel.Error).ToString()));
        Assert.Equal("Export failed", error.Message);
        // The details page, opened by the entry's id, must show the details text inside a pre
        // element.
        Assert.Contains("the details", (await _shop.OpenAsync($"/Admin/FortnoxIntegrationLog/Details/{error.Id}")).QuerySelector("pre")!.TextContent);

        // Posts the error's id as selectedIds straight to DeleteSelected, with the log page passed
        // along; after that, only the two success entries may remain, sorted by Order() so that
        // the list order does not matter.
        await _shop.PostAsync("/Admin/FortnoxIntegrationLog/DeleteSelected", page, ("selectedIds", error.Id.ToString()));
        Assert.Equal(new[] { "Connected", "Exported" }, (await SearchAsync()).Select(log => log.Message).Order());

        // ClearAll must empty the whole log, which is why the check goes through the service with
        // no filter rather than by this order id.
        await _shop.FollowAsync(await _shop.SubmitAsync(Form(page, "form[action$='/ClearAll']")));
        Assert.Empty(await logService.SearchAsync());
    }

    [Fact]
    public async Task StatePage_ListsRecords_AndQueuesTheMissingOrdersOfADateRange()
    {
        await ConnectAsync();
        var synced = await PlacePaidOrderAsync();
        var missing = await PlacePaidOrderAsync();
        // Only the first order is queued and so gets a sync record; the second has none, so the
        // state list must show the first order and not the second.
        await _shop.Service.QueueOrdersAsync(new List<int> { synced.Id }, UploadSource.Manual);
        var page = await _shop.OpenAsync(Constants.Routes.State);

        // Submits the state page's search form as it is and returns the order ids of the listed
        // records.
        async Task<IList<int>> ListedAsync() =>
            (await ShopHost.JsonAsync<FortnoxOrderSyncListModel>(await _shop.SubmitAsync(Form(page, "#sync-search")))).Data.Select(record => record.OrderId).ToList();

        Assert.Contains(synced.Id, await ListedAsync());
        Assert.DoesNotContain(missing.Id, await ListedAsync());

        // today as both dates: both days are included
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Both date fields get today's date in the yyyy-MM-dd form that date inputs send, so the
        // range covers the day both orders were just placed.
        var queue = ShopHost.Fill(Form(page, "form[action$='/QueueMissing']"), ("MissingFrom", today), ("MissingTo", today));
        await _shop.FollowAsync(await _shop.SubmitAsync(queue));

        // After QueueMissing, the order that had no record has one and is listed.
        Assert.Contains(missing.Id, await ListedAsync());
    }

    [Fact]
    public async Task SystemWarnings_TellTheLicenceAndTheStoresWhoseConnectionIsLost_WithAReconnectLink()
    {
        await ConnectAsync();
        // The connection error is set for one store only, the last one GetAllStoresAsync returns,
        // so exactly one warning should name a store.
        var store = (await _shop.Get<IStoreService>().GetAllStoresAsync()).Last();
        // invalid_grant is the OAuth 2.0 error code for a refused grant, stored here as that
        // store's connection error.
        await _shop.Get<IFortnoxStateService>().SetValueAsync(FortnoxStateNames.ConnectionError, "invalid_grant", store.Id);

        // List items that contain a nested list are skipped; each warning is then found by its
        // text, not by its position.
        var warnings = (await _shop.OpenAsync("/Admin")).QuerySelectorAll("li").Where(item => item.QuerySelector("ul") == null).ToList();

        // The expected licence text is read from the plugin itself, resolved from the host as
        // TestDataPlugin, so the test does not fix its wording.
        var licenceMessage = await _shop.Get<TestDataPlugin>().GetMessageAboutLicenceAsync();
        // EndsWith because the warning may put other text before the licence message.
        Assert.Contains(warnings, warning => warning.TextContent.EndsWith(licenceMessage));
        var lost = Assert.Single(warnings, warning => warning.TextContent.Contains(store.Name));
        // The reconnect link must be absolute, the store location from IWebHelper followed by the
        // reconnect path, and it is compared on the raw href attribute rather than on AngleSharp's
        // resolved Href.
        Assert.Equal($"{_shop.Get<IWebHelper>().GetStoreLocation()}{FortnoxIntegrationDefaults.ReconnectPath}", lost.QuerySelector<IHtmlAnchorElement>("a")!.GetAttribute("href"));
    }
}
