extern alias host;

using System.Net.Http.Headers;
using System.Text.Json;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using FortnoxApi;
using LicenceServer;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Stores;
using host::NopHost;
using Customer = Nop.Core.Domain.Customers.Customer;
using Order = Nop.Core.Domain.Orders.Order;

// the engine (EngineContext) and the plugin's configured addresses are process-wide, as in nopCommerce
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The host (stubs/NopHost's Program) as run.sh starts it, in memory: in the production environment, the plugin's build
/// output in the Plugins/ folder of a fresh content root (so a fresh database), pointed at in-process Fortnox and licence
/// stand-ins. The host's schedule-task loop is left out: the export task runs when a test asks, through "Run now".
/// </summary>
public sealed class ShopHost : WebApplicationFactory<host::Program>, IAsyncLifetime
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"fortnox-tests-{Guid.NewGuid():N}");
    private HttpClient _browser;
    private IServiceScope _scope;

    public WebApplication Fortnox { get; private set; }

    public WebApplication Licence { get; private set; }

    public FortnoxStore Store => Fortnox.Services.GetRequiredService<FortnoxStore>();

    public IFortnoxIntegrationService Service => Get<IFortnoxIntegrationService>();

    public IServiceScope Scope => _scope ??= Services.CreateScope();

    public T Get<T>() => Scope.ServiceProvider.GetRequiredService<T>();

    public static async Task<ShopHost> StartAsync()
    {
        var host = new ShopHost();
        await ((IAsyncLifetime)host).InitializeAsync();
        return host;
    }

    /// <summary>
    /// The shop connected to the Fortnox stand-in through the plugin's own authorization
    /// </summary>
    public static async Task<ShopHost> StartConnectedAsync(Action<FortnoxIntegrationSettings> configure)
    {
        var host = await StartAsync();
        await host.ConnectAsync(configure);
        return host;
    }

    async Task IAsyncLifetime.InitializeAsync()
    {
        Fortnox = await FortnoxApiServer.StartAsync("http://127.0.0.1:0", "--FortnoxApi:RequestsPerFiveSeconds=0");
        (Licence, _) = await LicenceServerApp.StartAsync();
        StartServer();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // as run.sh puts it: plugin.json, the DLL and the Views folder of the plugin's build output
        var plugin = Path.Combine(_root, "Plugins", "MelveVo.Plugin.Misc.FortnoxIntegration");
        Directory.CreateDirectory(Path.Combine(plugin, "Views"));
        foreach (var file in new[] { "plugin.json", "MelveVo.Plugin.Misc.FortnoxIntegration.dll", "MelveVo.Plugin.Misc.FortnoxIntegration.pdb" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(plugin, file));
        foreach (var view in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Views")))
            File.Copy(view, Path.Combine(plugin, "Views", Path.GetFileName(view)));

        var fortnox = Fortnox.Urls.First();
        builder.UseContentRoot(_root)
            .UseEnvironment(Environments.Production)
            .UseSetting("Fortnox:ApiUrl", fortnox + "/3/")
            .UseSetting("Fortnox:AuthorizeUrl", fortnox + "/oauth-v1/auth")
            .UseSetting("Fortnox:TokenUrl", fortnox + "/oauth-v1/token")
            .UseSetting("Fortnox:LicenceServerUrl", Licence.Urls.First())
            .UseSetting("Logging:LogLevel:Default", "Warning")
            .ConfigureServices(services => services.Remove(services.Single(service => service.ImplementationType == typeof(ScheduleTaskRunner))));
    }

    public async Task ConnectAsync(Action<FortnoxIntegrationSettings> configure)
    {
        var settingService = Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>();
        settings.Enabled = true;
        settings.ClientId = "nop-fortnox-standin";
        settings.ClientSecret = Service.EncryptSecret("standin-secret-0123456789");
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

        var store = (await Get<IStoreService>().GetAllStoresAsync()).First();
        var (code, _) = await AuthorizeAsync(null);
        var (connected, error, _, _, _) = await Service.CompleteAuthorizationAsync(0, store, code, null);
        Assert.True(connected, error);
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
    /// Places an order of two coffee mugs for a seeded customer, in the first store
    /// </summary>
    public async Task<Order> PlaceOrderAsync(string email = "anna@example.com", string paymentMethod = "Payments.CheckMoneyOrder")
    {
        var customer = Get<IRepository<Customer>>().Table.First(item => item.Email == email);
        var product = Get<IRepository<Product>>().Table.First(item => item.Sku == "MUG-01");
        return await Get<IOrderProcessingService>().PlaceOrderAsync(1, customer.Id, new[] { (product.Id, 2) }, paymentMethod);
    }

    public Task<FortnoxRunResult> RunAsync() => Service.ExportOrdersAsync(null, true);

    public Task<FortnoxOrderSync> RecordAsync(Order order) => Get<IFortnoxOrderSyncService>().GetByOrderIdAsync(order.Id);

    #region The admin's browser

    /// <summary>
    /// Keeps cookies and follows no redirect by itself (one may lead to the Fortnox stand-in); at the first store's address
    /// </summary>
    public HttpClient Browser => _browser ??= CreateClient(new WebApplicationFactoryClientOptions
    {
        AllowAutoRedirect = false,
        BaseAddress = new Uri(Get<IStoreService>().GetAllStoresAsync().GetAwaiter().GetResult().First().Url)
    });

    /// <summary>
    /// Opens the page, following the host's redirects
    /// </summary>
    public async Task<IHtmlDocument> OpenAsync(string url) => await FollowAsync(await Browser.GetAsync(url));

    /// <summary>
    /// Fills a form as the admin does: text, select and checkbox fields by name
    /// </summary>
    public static IHtmlFormElement Fill(IHtmlFormElement form, params (string Name, string Value)[] fields)
    {
        foreach (var (name, value) in fields)
        {
            switch (form.QuerySelector($"[name='{name}']"))
            {
                case IHtmlInputElement { Type: "checkbox" } box:
                    box.IsChecked = value == "true";
                    break;
                case IHtmlInputElement input:
                    input.Value = value;
                    break;
                case IHtmlSelectElement select:
                    select.Value = value;
                    break;
                default:
                    throw new InvalidOperationException($"The form has no field '{name}'.");
            }
        }

        return form;
    }

    /// <summary>
    /// Submits the form as a browser does: its fields (antiforgery token included) and the button clicked, found by its name
    /// </summary>
    public async Task<HttpResponseMessage> SubmitAsync(IHtmlFormElement form, string button = null)
    {
        var submitter = button == null ? null
            : form.QuerySelector<IHtmlElement>($"button[name='{button}']") ?? throw new InvalidOperationException($"The form has no button '{button}'.");
        var submission = form.GetSubmission(submitter)!;
        var content = new StreamContent(submission.Body);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(submission.MimeType);
        return await Browser.PostAsync(submission.Target.Href, content);
    }

    /// <summary>
    /// What the pages' scripts post: the page's antiforgery token and the values
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string url, IHtmlDocument page, params (string Name, string Value)[] values) =>
        await Browser.PostAsync(url, new FormUrlEncodedContent(values.Select(value => KeyValuePair.Create(value.Name, value.Value))
            .Append(KeyValuePair.Create("__RequestVerificationToken", page.QuerySelector<IHtmlInputElement>("input[name='__RequestVerificationToken']")!.Value))));

    /// <summary>
    /// Follows the host's redirects, then reads the page
    /// </summary>
    public async Task<IHtmlDocument> FollowAsync(HttpResponseMessage response)
    {
        while ((int)response.StatusCode is >= 300 and < 400)
            response = await Browser.GetAsync(response.Headers.Location);

        var html = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage!.RequestUri}: {(int)response.StatusCode} {html}");
        return (IHtmlDocument)await BrowsingContext.New().OpenAsync(request => request.Content(html).Address(response.RequestMessage!.RequestUri!));
    }

    public static async Task<T> JsonAsync<T>(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}");
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    /// <summary>
    /// The notifications of a type that the layout shows
    /// </summary>
    public static IList<string> Notifications(IHtmlDocument page, string type) =>
        page.QuerySelectorAll($".notification.{type}").Select(notification => notification.TextContent).ToList();

    #endregion

    public override async ValueTask DisposeAsync()
    {
        _scope?.Dispose();
        await base.DisposeAsync();
        await Fortnox.DisposeAsync();
        await Licence.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}
