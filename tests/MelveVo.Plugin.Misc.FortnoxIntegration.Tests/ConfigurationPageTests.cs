using LicenceServer;
using MelveVo.Plugin.Misc.FortnoxIntegration.Controllers;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The Fortnox and licence stand-ins, started once for the configuration page's tests
/// </summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public WebApplication Fortnox { get; private set; }

    public WebApplication Licence { get; private set; }

    public Dictionary<string, string> Configuration { get; private set; }

    public async Task InitializeAsync()
    {
        Fortnox = await FortnoxApi.FortnoxApiServer.StartAsync("http://127.0.0.1:0", "--FortnoxApi:RequestsPerFiveSeconds=0");
        (Licence, var licenceUrl) = await LicenceServerApp.StartAsync();
        var fortnoxUrl = Fortnox.Urls.First();
        Configuration = new()
        {
            ["Fortnox:ApiUrl"] = fortnoxUrl + "/3/",
            ["Fortnox:AuthorizeUrl"] = fortnoxUrl + "/oauth-v1/auth",
            ["Fortnox:TokenUrl"] = fortnoxUrl + "/oauth-v1/token",
            ["Fortnox:LicenceServerUrl"] = licenceUrl
        };
    }

    public async Task DisposeAsync()
    {
        await Fortnox.DisposeAsync();
        await Licence.DisposeAsync();
    }
}

/// <summary>
/// The configuration page (FortnoxIntegrationSettingsController), called as the host calls it, and the system warnings
/// </summary>
public class ConfigurationPageTests : IClassFixture<StandInsFixture>
{
    private sealed class NoTempData : ITempDataProvider
    {
        public IDictionary<string, object> LoadTempData(HttpContext context) => new Dictionary<string, object>();

        public void SaveTempData(HttpContext context, IDictionary<string, object> values) { }
    }

    private readonly StandInsFixture _standIns;

    public ConfigurationPageTests(StandInsFixture standIns)
    {
        _standIns = standIns;
    }

    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    private static FortnoxIntegrationSettingsController Controller(IServiceScope scope)
    {
        var controller = ActivatorUtilities.CreateInstance<FortnoxIntegrationSettingsController>(scope.ServiceProvider);
        var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        controller.ControllerContext = new ControllerContext(new ActionContext(httpContext, new RouteData(), new ControllerActionDescriptor()));
        controller.Url = new UrlHelper(controller.ControllerContext);
        controller.TempData = new TempDataDictionary(httpContext, new NoTempData());
        return controller;
    }

    private static async Task<ConfigurationModel> OpenAsync(IServiceScope scope) =>
        Assert.IsType<ConfigurationModel>(Assert.IsType<ViewResult>(await Controller(scope).Configure()).Model);

    private static IList<NotifyData> Notifications(IServiceScope scope) => Get<NotificationService>(scope).TakeNotifications();

    /// <summary>
    /// The browser's part of the connection: Connect, the stand-in's authorize page, back to the callback with its query
    /// </summary>
    private static async Task<IQueryCollection> AuthorizeAsync(IServiceScope scope)
    {
        var model = await OpenAsync(scope);
        model.Enabled = true;
        model.ClientId = "nop-fortnox-standin";
        model.ClientSecret = "standin-secret-0123456789";
        model.UsePkce = true;
        model.Scopes = FortnoxIntegrationDefaults.DefaultScopes;
        var authorize = Assert.IsType<RedirectResult>(await Controller(scope).Connect(model));

        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = (await browser.GetAsync(authorize.Url)).Headers.Location!;
        Assert.EndsWith(FortnoxIntegrationDefaults.AuthorizationPath, back.GetLeftPart(UriPartial.Path));
        return new QueryCollection(QueryHelpers.ParseQuery(back.Query));
    }

    private static async Task ConnectAsync(IServiceScope scope)
    {
        var query = await AuthorizeAsync(scope);
        await Controller(scope).OAuthCallback(query["code"], query["state"], query["error"]);
        Assert.Contains(Notifications(scope), notification => notification.Type == NotifyType.Success);
    }

    [Fact]
    public async Task Configure_OpensThePage_WithTheSettingsAndTheLicenceReadOuts()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);

        var result = Assert.IsType<ViewResult>(await Controller(scope).Configure());

        Assert.EndsWith("/Views/FortnoxIntegration.Configure.cshtml", result.ViewName);
        var model = Assert.IsType<ConfigurationModel>(result.Model);
        Assert.False(model.IsConnected);
        Assert.Equal(FortnoxIntegrationDefaults.DefaultUnit, model.UnitCode);
        Assert.NotEmpty(model.AvailableDocumentTypes);
        Assert.EndsWith(FortnoxIntegrationDefaults.AuthorizationPath, model.RedirectUri);
        Assert.Equal(LicenseStatus.Unregistered, model.LicenseStatus);
        Assert.Equal(Get<TestDataPlugin>(scope).GetTrialPeriodEnd(), model.TrialPeriodEnd);
    }

    [Fact]
    public async Task Save_WithAStoreOverride_KeepsTheValueForThatStoreOnly()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        var store = (await Get<IStoreService>(scope).GetAllStoresAsync()).Last();
        await Get<IStoreContext>(scope).SetActiveStoreScopeConfigurationAsync(store.Id);
        var model = await OpenAsync(scope);
        model.UnitCode = "kg";
        model.UnitCode_OverrideForStore = true;
        model.OurReference = "Not for this store only";

        Assert.IsType<RedirectToActionResult>(await Controller(scope).Configure(model));

        var reopened = await OpenAsync(scope);
        Assert.Equal(store.Id, reopened.ActiveStoreScopeConfiguration);
        Assert.True(reopened.UnitCode_OverrideForStore);
        Assert.Equal("kg", reopened.UnitCode);
        Assert.False(reopened.OurReference_OverrideForStore);
        Assert.Equal(FortnoxIntegrationDefaults.DefaultUnit, (await Get<IFortnoxStateService>(scope).LoadSettingsAsync(0)).UnitCode);
    }

    [Fact]
    public async Task Connect_CompletesTheCallback_AndRefusesAWrongStateAndShowsAnError()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);

        await ConnectAsync(scope);
        var settings = await Get<IFortnoxStateService>(scope).LoadSettingsAsync(0);
        Assert.True(Get<IFortnoxIntegrationService>(scope).IsConnected(settings));
        Assert.Equal("Testbolaget Melve AB", settings.CompanyName);

        var query = await AuthorizeAsync(scope);
        await Controller(scope).OAuthCallback(query["code"], "another state", null);
        var invalid = await Get<ILocalizationService>(scope).GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizationStateInvalid");
        Assert.Contains(Notifications(scope), notification => notification.Type == NotifyType.Error && notification.Message == invalid);

        await Controller(scope).OAuthCallback(null, null, "access_denied");
        Assert.Contains(Notifications(scope), notification => notification.Type == NotifyType.Error && notification.Message.Contains("access_denied"));
    }

    [Fact]
    public async Task TestConnection_ShowsTheCompany()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        await ConnectAsync(scope);

        await Controller(scope).TestConnection(await OpenAsync(scope));

        Assert.Contains(Notifications(scope), notification => notification.Type == NotifyType.Success && notification.Message.Contains("Testbolaget Melve AB"));
    }

    [Fact]
    public async Task Disconnect_RemovesTheConnection()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        await ConnectAsync(scope);

        Assert.IsType<RedirectToActionResult>(await Controller(scope).Disconnect());

        Assert.Contains(Notifications(scope), notification => notification.Type == NotifyType.Success);
        Assert.False((await OpenAsync(scope)).IsConnected);
    }

    [Fact]
    public async Task ReloadLists_ReadsTheListsFromFortnoxAgain()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        await ConnectAsync(scope);
        var model = await OpenAsync(scope);
        model.UnitCode = "lit";
        await Controller(scope).Configure(model);
        var missingUnit = string.Format(await Get<ILocalizationService>(scope).GetResourceAsync(Constants.Resources.ConnectionUnitCodeMissingWarning), "lit", Constants.DefaultUnitCode);
        Assert.Contains(missingUnit, (await OpenAsync(scope)).SetupWarnings);

        _standIns.Fortnox.Services.GetRequiredService<FortnoxApi.FortnoxStore>().CreateUnit(new FortnoxApi.Unit { Code = "lit", Description = "Liter", CodeEnglish = "l" });
        Assert.Contains(missingUnit, (await OpenAsync(scope)).SetupWarnings);
        await Controller(scope).ReloadLists();

        Assert.DoesNotContain(missingUnit, (await OpenAsync(scope)).SetupWarnings);
    }

    [Fact]
    public async Task ManualRunTask_ExportsThePaidOrder_AndAnswersWithTheRunsSummary()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        await ConnectAsync(scope);
        var store = await Get<IStoreContext>(scope).GetCurrentStoreAsync();
        var customer = Get<IRepository<Customer>>(scope).Table.First(customer => customer.Email != "admin@example.com");
        var product = Get<IRepository<Nop.Core.Domain.Catalog.Product>>(scope).Table.First();
        var orders = Get<IOrderProcessingService>(scope);
        var order = await orders.PlaceOrderAsync(store.Id, customer.Id, [(product.Id, 1)], "Payments.CheckMoneyOrder");
        await orders.MarkOrderAsPaidAsync(order);

        var result = Assert.IsType<JsonResult>(await Controller(scope).ManualRunTask());

        var answer = System.Text.Json.JsonSerializer.SerializeToElement(result.Value);
        Assert.True(answer.GetProperty("success").GetBoolean(), answer.GetProperty("message").GetString());
        Assert.False(string.IsNullOrEmpty((await Get<IFortnoxOrderSyncService>(scope).GetByOrderIdAsync(order.Id))?.InvoiceNumber));
    }

    [Fact]
    public async Task RestoreDefaultResources_PutsBackTheDefaultTexts()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        var localization = Get<ILocalizationService>(scope);
        const string key = "FortnoxIntegration.Reloaded";
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [key] = "Changed by the admin" });

        await Controller(scope).RestoreDefaultResources();

        Assert.Equal(InstallLocaleResources.Resources[key], await localization.GetResourceAsync(key));
    }

    [Fact]
    public async Task DebugLog_IsDownloaded_ThenCleared()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        await Get<ZENDATRALogger>(scope).LogMessageAsync("debug entry for the download");

        var file = Assert.IsType<FileContentResult>(await Controller(scope).GetLogFile());
        Assert.Contains("debug entry for the download", System.Text.Encoding.UTF8.GetString(file.FileContents));

        Controller(scope).ClearLogFile();
        Assert.IsType<RedirectToActionResult>(await Controller(scope).GetLogFile());
    }

    [Fact]
    public async Task ExtendTrial_IsRefusedByTheLicenceServer()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        var trialEnd = (await OpenAsync(scope)).TrialPeriodEnd;
        Notifications(scope);

        await Controller(scope).ExtendTrial();

        var notifications = Notifications(scope);
        Assert.Contains(notifications, notification => notification.Type == NotifyType.Error && notification.Message == LicenceServerApp.RefusalMessage);
        Assert.DoesNotContain(notifications, notification => notification.Type == NotifyType.Success);
        Assert.Equal(trialEnd, (await OpenAsync(scope)).TrialPeriodEnd);
    }

    [Fact]
    public async Task SystemWarnings_TellTheLicenceAndTheStoresWhoseConnectionIsLost()
    {
        using var scope = PluginFixture.CreateScope(_standIns.Configuration);
        await ConnectAsync(scope);
        var store = (await Get<IStoreService>(scope).GetAllStoresAsync()).Last();
        await Get<IFortnoxStateService>(scope).SetValueAsync(FortnoxStateNames.ConnectionError, "invalid_grant", store.Id);

        var warnings = new SystemWarningCreatedEvent();
        await Get<IEventPublisher>(scope).PublishAsync(warnings);

        var licenceMessage = await Get<TestDataPlugin>(scope).GetMessageAboutLicenceAsync();
        Assert.Contains(warnings.SystemWarnings, warning => warning.Text.EndsWith(licenceMessage));
        Assert.Contains(warnings.SystemWarnings, warning => warning.Text.Contains(store.Name) &&
            warning.Text.Contains($"href=\"{Get<IWebHelper>(scope).GetStoreLocation()}{FortnoxIntegrationDefaults.ReconnectPath}\""));
    }
}
