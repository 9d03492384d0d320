using MelveVo.Plugin.Misc.FortnoxIntegration.Components;
using MelveVo.Plugin.Misc.FortnoxIntegration.Controllers;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The admin pages of issue 10: tax mappings, the order widgets and their actions, the Log and State pages, the admin menu
/// </summary>
public class AdminPagesTests
{
    #region Utilities

    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    private sealed class NoTempData : ITempDataProvider
    {
        public IDictionary<string, object> LoadTempData(HttpContext context) => new Dictionary<string, object>();

        public void SaveTempData(HttpContext context, IDictionary<string, object> values) { }
    }

    /// <summary>
    /// The view component's result is checked, not rendered
    /// </summary>
    private sealed class NoViewEngine : ICompositeViewEngine
    {
        public IReadOnlyList<IViewEngine> ViewEngines => Array.Empty<IViewEngine>();

        public ViewEngineResult FindView(ActionContext context, string viewName, bool isMainPage) => ViewEngineResult.NotFound(viewName, []);

        public ViewEngineResult GetView(string executingFilePath, string viewPath, bool isMainPage) => ViewEngineResult.NotFound(viewPath, []);
    }

    private static T Controller<T>(IServiceScope scope, Type type = null) where T : Controller
    {
        var controller = (T)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type ?? typeof(T));
        var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        controller.ControllerContext = new ControllerContext { HttpContext = httpContext };
        controller.TempData = new TempDataDictionary(httpContext, new NoTempData());
        controller.Url = new UrlHelper(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()));
        return controller;
    }

    private static IList<NotifyData> Notifications(IServiceScope scope) => Get<NotificationService>(scope).TakeNotifications();

    /// <summary>
    /// The shop connected to the Fortnox stand-in, exporting only on request
    /// </summary>
    private static Task<ConnectedShop> StartShopAsync() => ConnectedShop.StartAsync(settings =>
    {
        settings.ExportTrigger = ExportTrigger.Manual;
        settings.SyncRefunds = true;
    });

    private static async Task<Order> PlacePaidOrderAsync(ConnectedShop shop)
    {
        var order = await shop.PlaceOrderAsync();
        await shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);
        return await shop.Get<IOrderService>().GetOrderByIdAsync(order.Id);
    }

    #endregion

    [Fact]
    public async Task TaxMappings_AreCreatedListedEditedAndDeleted_AndAnEmptyOneIsRefused()
    {
        using var scope = PluginFixture.CreateScope();
        var mappings = Get<IRepository<FortnoxTaxMapping>>(scope);

        var refused = await Controller<FortnoxIntegrationTaxMappingController>(scope).Create(new FortnoxTaxMappingModel(), false);
        Assert.IsType<ViewResult>(refused);
        Assert.Empty(mappings.Table);

        var created = await Controller<FortnoxIntegrationTaxMappingController>(scope).Create(new FortnoxTaxMappingModel { VatType = "euvat", SalesAccount = 3108 }, false);
        Assert.Equal("List", Assert.IsType<RedirectToActionResult>(created).ActionName);
        var id = Assert.Single(mappings.Table).Id;

        var list = await Controller<FortnoxIntegrationTaxMappingController>(scope).List(new FortnoxTaxMappingSearchModel());
        var row = Assert.Single(Assert.IsType<FortnoxTaxMappingListModel>(Assert.IsType<JsonResult>(list).Value).Data);
        Assert.Equal((id, FortnoxIntegrationDefaults.VatTypeEu, 3108), (row.Id, row.VatType, row.SalesAccount));

        await Controller<FortnoxIntegrationTaxMappingController>(scope).Edit(new FortnoxTaxMappingModel { Id = id, VatType = "EXPORT", SalesAccount = 3105 }, true);
        var edited = await mappings.GetByIdAsync(id);
        Assert.Equal((FortnoxIntegrationDefaults.VatTypeExport, 3105), (edited.VatType, edited.SalesAccount));

        await Controller<FortnoxIntegrationTaxMappingController>(scope).Delete(id);
        Assert.Empty(mappings.Table);
    }

    [Fact]
    public async Task OrderBlock_ShowsTheSyncedOrder_AndEachOfItsActionsDoesItsJob()
    {
        await using var shop = await StartShopAsync();
        var scope = shop.Scope;
        var order = await PlacePaidOrderAsync(shop);
        var (exported, _) = await Get<IFortnoxIntegrationService>(scope).ExportOrderManuallyAsync(order.Id);
        Assert.True(exported.HasInvoice());

        var component = ActivatorUtilities.CreateInstance<FortnoxIntegrationViewComponent>(scope.ServiceProvider);
        var viewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary());
        component.ViewComponentContext = new ViewComponentContext
        {
            ViewContext = new ViewContext { HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider }, ViewData = viewData }
        };
        component.ViewEngine = new NoViewEngine();
        var block = await component.InvokeAsync(AdminWidgetZones.OrderDetailsBlock, new OrderModel { Id = order.Id });
        var model = Assert.IsType<FortnoxOrderSyncModel>(Assert.IsType<ViewViewComponentResult>(block).ViewData.Model);
        Assert.Equal(exported.InvoiceNumber, model.InvoiceNumber);
        Assert.True(model.HasPdf && model.CanEdit && model.IsEnabled);

        var orders = Controller<FortnoxIntegrationOrderController>(scope);
        var syncService = Get<IFortnoxOrderSyncService>(scope);

        await orders.RefreshStatus(order.Id);
        Assert.Equal(NotifyType.Success, Assert.Single(Notifications(scope)).Type);

        Assert.True(model.CanRegisterPayment);
        await orders.RegisterPayment(order.Id);
        Assert.Equal(FortnoxPaymentSyncStatus.Registered, (await syncService.GetByOrderIdAsync(order.Id)).PaymentSyncStatus);

        await orders.SendDocument(order.Id);
        Assert.NotNull((await syncService.GetByOrderIdAsync(order.Id)).DocumentSentOnUtc);

        var pdf = Assert.IsType<FileContentResult>(await orders.InvoicePdf(order.Id));
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf.FileContents, 0, 4));

        await Get<IOrderProcessingService>(scope).RefundAsync(order, 50m);
        var refund = Assert.Single(await syncService.GetRefundsByOrderIdAsync(order.Id));
        var back = Assert.IsType<RedirectToActionResult>(await orders.SendRefund(refund.Id));
        Assert.Equal(order.Id, back.RouteValues!["id"]);
        Assert.False(string.IsNullOrEmpty((await syncService.GetRefundByIdAsync(refund.Id)).CreditInvoiceNumber));
        Assert.IsType<FileContentResult>(await orders.CreditInvoicePdf(refund.Id));
    }

    [Fact]
    public async Task OrderButton_ExportsTheOrder_AndReturnsToTheOrderPageWithTheMessage()
    {
        await using var shop = await StartShopAsync();
        var scope = shop.Scope;
        var order = await PlacePaidOrderAsync(shop);

        var result = Assert.IsType<RedirectToActionResult>(await Controller<FortnoxIntegrationOrderController>(scope).ExportOrder(order.Id));

        Assert.Equal(("Edit", "Order", (object)order.Id), (result.ActionName, result.ControllerName, result.RouteValues!["id"]));
        Assert.True((await Get<IFortnoxOrderSyncService>(scope).GetByOrderIdAsync(order.Id)).IsExported());
        Assert.Equal(NotifyType.Success, Assert.Single(Notifications(scope)).Type);
    }

    [Fact]
    public async Task ListButton_QueuesTheSelectedOrders()
    {
        await using var shop = await StartShopAsync();
        var scope = shop.Scope;
        var first = await PlacePaidOrderAsync(shop);
        var second = await PlacePaidOrderAsync(shop);
        var notSelected = await PlacePaidOrderAsync(shop);

        await Controller<FortnoxIntegrationOrderController>(scope).QueueOrders(new List<int> { first.Id, second.Id });

        var records = await Get<IFortnoxOrderSyncService>(scope).GetByOrderIdsAsync(new[] { first.Id, second.Id, notSelected.Id });
        Assert.Equal(new[] { first.Id, second.Id }, records.Where(record => record.Status == FortnoxSyncStatus.Pending).Select(record => record.OrderId).OrderBy(id => id));
    }

    [Fact]
    public async Task EveryMenuEntry_OpensAPage()
    {
        using var scope = PluginFixture.CreateScope();
        var root = new AdminMenuItem();
        await Get<IEventPublisher>(scope).PublishAsync(new AdminMenuCreatedEvent(root));

        var entries = root.ChildNodes.SelectMany(panel => panel.ChildNodes).Where(node => node.SystemName == Constants.Routes.Plugin).SelectMany(node => node.ChildNodes).ToList();
        Assert.Equal(4, entries.Count);
        foreach (var entry in entries)
        {
            // /Admin/{controller}/{action}
            var parts = entry.Url.Trim('/').Split('/');
            var type = typeof(FortnoxIntegrationOrderController).Assembly.GetType($"{typeof(FortnoxIntegrationOrderController).Namespace}.{parts[1]}Controller");
            Assert.True(type is not null, entry.Url);
            var action = type.GetMethods().Single(method => method.Name == parts[2] && !method.GetCustomAttributes(typeof(HttpPostAttribute), true).Any());
            var controller = Controller<Controller>(scope, type);

            var result = await (Task<IActionResult>)action.Invoke(controller, action.GetParameters().Select(parameter => parameter.DefaultValue is DBNull ? null : parameter.DefaultValue).ToArray())!;

            var view = Assert.IsType<ViewResult>(result);
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Views", Path.GetFileName(view.ViewName))), view.ViewName);
        }
    }

    [Fact]
    public async Task LogPage_Filters_DeletesSelected_AndClears()
    {
        using var scope = PluginFixture.CreateScope();
        var logService = Get<IFortnoxLogService>(scope);
        var settings = new FortnoxIntegrationSettings { LogMode = IntegrationLogMode.All };
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Error, "Export failed", orderId: 7);
        await logService.LogAsync(settings, 1, FortnoxLogType.OrderUpload, FortnoxLogLevel.Success, "Exported", orderId: 7);
        await logService.LogAsync(settings, 1, FortnoxLogType.Connection, FortnoxLogLevel.Success, "Connected");

        async Task<IList<FortnoxLogModel>> ListAsync(FortnoxLogSearchModel search) =>
            Assert.IsType<FortnoxLogListModel>(Assert.IsType<JsonResult>(await Controller<FortnoxIntegrationLogController>(scope).List(search)).Value).Data.ToList();

        var errors = await ListAsync(new FortnoxLogSearchModel { OrderId = 7, LogLevelId = (int)FortnoxLogLevel.Error });
        Assert.Equal("Export failed", Assert.Single(errors).Message);

        await Controller<FortnoxIntegrationLogController>(scope).DeleteSelected(new List<int> { errors[0].Id });
        Assert.Equal(new[] { "Connected", "Exported" }, (await ListAsync(new FortnoxLogSearchModel())).Select(log => log.Message).OrderBy(message => message));

        await Controller<FortnoxIntegrationLogController>(scope).ClearAll();
        Assert.Empty(await ListAsync(new FortnoxLogSearchModel()));
    }

    [Fact]
    public async Task StatePage_ListsRecords_AndQueuesTheMissingOrdersOfADateRange()
    {
        await using var shop = await StartShopAsync();
        var scope = shop.Scope;
        var synced = await PlacePaidOrderAsync(shop);
        var missing = await PlacePaidOrderAsync(shop);
        await Get<IFortnoxIntegrationService>(scope).QueueOrdersAsync(new List<int> { synced.Id }, UploadSource.Manual);

        async Task<IList<FortnoxOrderSyncModel>> ListAsync() =>
            Assert.IsType<FortnoxOrderSyncListModel>(Assert.IsType<JsonResult>(await Controller<FortnoxIntegrationStateController>(scope)
                .List(new FortnoxOrderSyncSearchModel())).Value).Data.ToList();

        Assert.Equal(synced.Id, Assert.Single(await ListAsync()).OrderId);

        await Controller<FortnoxIntegrationStateController>(scope).QueueMissing(new FortnoxOrderSyncSearchModel
        {
            MissingFrom = DateTime.Now.AddDays(-1),
            MissingTo = DateTime.Now
        });

        Assert.Equal(new[] { synced.Id, missing.Id }, (await ListAsync()).Select(record => record.OrderId).OrderBy(id => id));
    }
}
