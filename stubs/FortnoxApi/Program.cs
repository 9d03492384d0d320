// Stand-in for the Fortnox API: the web program (OAuth under /oauth-v1, REST API v3 under /3) and its in-process start for tests.
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration.Memory;

namespace FortnoxApi;

public static class FortnoxApiServer
{
    private static readonly Dictionary<string, string> ScopeOfResource = new(StringComparer.OrdinalIgnoreCase)
    {
        ["companyinformation"] = "companyinformation", ["settings"] = "settings", ["financialyears"] = "bookkeeping",
        ["predefinedaccounts"] = "bookkeeping", ["termsofpayments"] = "settings", ["modesofpayments"] = "settings",
        ["units"] = "settings", ["printtemplates"] = "settings", ["currencies"] = "currency", ["customers"] = "customer",
        ["articles"] = "article", ["invoices"] = "invoice", ["invoicepayments"] = "payment", ["orders"] = "order"
    };

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>Starts the stand-in in-process, by default on a free port of 127.0.0.1; its address is <c>app.Urls.First()</c>.</summary>
    public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0", params string[] args)
    {
        var app = Build([.. args, "--urls", url]);
        await app.StartAsync();
        return app;
    }

    /// <summary>Builds the program; the embedded appsettings.json gives the defaults, files, environment and arguments override them.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        using (var embedded = typeof(FortnoxApiServer).Assembly.GetManifestResourceStream("FortnoxApi.appsettings.json")!)
        {
            var defaults = new ConfigurationBuilder().AddJsonStream(embedded).Build().AsEnumerable();
            builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource { InitialData = defaults });
        }
        var options = builder.Configuration.GetSection("FortnoxApi").Get<StandInOptions>() ?? new();
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<FortnoxStore>();
        builder.Services.AddSingleton<OAuthServer>();

        var app = builder.Build();
        var store = app.Services.GetRequiredService<FortnoxStore>();
        var oauth = app.Services.GetRequiredService<OAuthServer>();

        app.MapGet("/oauth-v1/auth", (HttpRequest request) => oauth.Authorize(request.Query));
        app.MapPost("/oauth-v1/token", async (HttpRequest request) =>
            oauth.Token(request.Headers.Authorization.ToString(), request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty));

        var api = app.MapGroup("/3").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var grant = oauth.Validate(http.Request.Headers.Authorization.ToString());
            if (grant is null)
                return Error(401, "Unauthorized request: the access token is missing, invalid or has expired");
            if (oauth.Throttle($"{grant.ClientId}:{options.Company.DatabaseNumber}") is var wait and > 0)
            {
                http.Response.Headers.RetryAfter = wait.ToString();
                return Error(429, "Too many requests, the limit is " + options.RequestsPerFiveSeconds + " requests per 5 seconds");
            }
            var resource = http.Request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "";
            if (ScopeOfResource.TryGetValue(resource, out var scope) && !grant.Scopes.Split(' ').Contains(scope))
                return Error(403, $"Behörighet saknas: the access token lacks the scope \"{scope}\"", Codes.ScopeMissing);
            try
            {
                return await next(context);
            }
            catch (FortnoxException error)
            {
                return Error(error.Status, error.Message, error.Code);
            }
            catch (JsonException error)
            {
                return Error(400, "Invalid JSON: " + error.Message, Codes.InvalidValue);
            }
        });

        api.MapGet("/companyinformation", () => store.Run(() => One("CompanyInformation", store.CompanyInformation())));
        api.MapGet("/settings/company", () => store.Run(() => One("CompanySettings", store.CompanySettings())));
        api.MapGet("/financialyears", (HttpRequest r) => store.Run(() => Many("FinancialYears", store.FinancialYears(r.Query["date"]), r.Query)));
        api.MapGet("/termsofpayments", (HttpRequest r) => store.Run(() => Many("TermsOfPayments", options.TermsOfPayments, r.Query)));
        api.MapGet("/modesofpayments", (HttpRequest r) => store.Run(() => Many("ModesOfPayments", options.ModesOfPayments, r.Query)));
        api.MapGet("/currencies", (HttpRequest r) => store.Run(() => Many("Currencies", options.Currencies, r.Query)));
        api.MapGet("/units", (HttpRequest r) => store.Run(() => Many("Units", store.Units(), r.Query)));
        api.MapPost("/units", async (HttpRequest r) =>
        {
            var unit = await Read<Unit>(r, "Unit");
            return store.Run(() => One("Unit", store.CreateUnit(unit), 201));
        });
        api.MapGet("/printtemplates", (HttpRequest r) => store.Run(() => Many("PrintTemplates", store.PrintTemplates(r.Query["type"]), r.Query)));
        api.MapGet("/predefinedaccounts", (HttpRequest r) => store.Run(() => Many("PreDefinedAccounts", options.PreDefinedAccounts, r.Query)));

        api.MapGet("/customers", (HttpRequest r) => store.Run(() => Many("Customers", store.FindCustomers(r.Query), r.Query)));
        api.MapGet("/customers/{number}", (string number) => store.Run(() => One("Customer", store.GetCustomer(number))));
        api.MapPost("/customers", async (HttpRequest r) =>
        {
            var customer = await Read<Customer>(r, "Customer");
            return store.Run(() => One("Customer", store.CreateCustomer(customer), 201));
        });
        api.MapPut("/customers/{number}", async (string number, HttpRequest r) =>
        {
            var changes = await Read<Customer>(r, "Customer");
            return store.Run(() => One("Customer", store.UpdateCustomer(number, changes)));
        });

        api.MapGet("/articles/{number}", (string number) => store.Run(() => One("Article", store.GetArticle(number))));
        api.MapPost("/articles", async (HttpRequest r) =>
        {
            var article = await Read<Article>(r, "Article");
            return store.Run(() => One("Article", store.CreateArticle(article), 201));
        });

        api.MapGet("/invoices", (HttpRequest r) => store.Run(() => Many("Invoices", store.ListInvoices(r.Query), r.Query)));
        api.MapPost("/invoices", async (HttpRequest r) =>
        {
            var invoice = await Read<Invoice>(r, "Invoice");
            return store.Run(() => One("Invoice", store.CreateInvoice(invoice), 201));
        });
        api.MapGet("/invoices/{number}", (string number) => store.Run(() => One("Invoice", store.GetInvoice(number))));
        api.MapPut("/invoices/{number}", async (string number, HttpRequest r) =>
        {
            var changes = await Read<Invoice>(r, "Invoice");
            return store.Run(() => One("Invoice", store.UpdateInvoice(number, changes)));
        });
        api.MapPut("/invoices/{number}/bookkeep", (string number) => store.Run(() => One("Invoice", store.Bookkeep(number))));
        api.MapPut("/invoices/{number}/cancel", (string number) => store.Run(() => One("Invoice", store.Cancel(number))));
        api.MapPut("/invoices/{number}/credit", (string number) => store.Run(() => One("Invoice", store.Credit(number))));
        api.MapGet("/invoices/{number}/email", (string number) => store.Run(() => One("Invoice", store.Email(number))));
        api.MapPut("/invoices/{number}/externalprint", (string number) => store.Run(() => One("Invoice", store.ExternalPrint(number))));
        api.MapGet("/invoices/{number}/print", (string number, HttpRequest r) => Pdf(r, "faktura-" + number, () => store.Run(() => store.PrintInvoice(number))));

        api.MapGet("/invoicepayments", (HttpRequest r) => store.Run(() => Many("InvoicePayments", store.ListPayments(r.Query), r.Query)));
        api.MapPost("/invoicepayments", async (HttpRequest r) =>
        {
            var payment = await Read<InvoicePayment>(r, "InvoicePayment");
            return store.Run(() => One("InvoicePayment", store.CreatePayment(payment), 201));
        });
        api.MapPut("/invoicepayments/{number}/bookkeep", (string number) => store.Run(() => One("InvoicePayment", store.BookkeepPayment(number))));

        api.MapGet("/orders", (HttpRequest r) => store.Run(() => Many("Orders", store.ListOrders(r.Query), r.Query)));
        api.MapPost("/orders", async (HttpRequest r) =>
        {
            var order = await Read<Order>(r, "Order");
            return store.Run(() => One("Order", store.CreateOrder(order), 201));
        });
        api.MapGet("/orders/{number}", (string number) => store.Run(() => One("Order", store.GetOrder(number))));
        api.MapPut("/orders/{number}/cancel", (string number) => store.Run(() => One("Order", store.CancelOrder(number))));
        api.MapPut("/orders/{number}/createinvoice", (string number) => store.Run(() => One("Invoice", store.CreateInvoiceFromOrder(number))));
        api.MapGet("/orders/{number}/print", (string number, HttpRequest r) => Pdf(r, "order-" + number, () => store.Run(() => store.PrintOrder(number))));

        app.MapFallback("/3/{**path}", () => Error(404, "Resursen finns inte"));
        return app;
    }

    /// <summary>The body's root object, e.g. the value of "Invoice" in {"Invoice": {...}} (the name is matched case-insensitively).</summary>
    private static async Task<T> Read<T>(HttpRequest request, string root)
    {
        var text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        if (!string.IsNullOrWhiteSpace(text))
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var property in document.RootElement.EnumerateObject())
                    if (string.Equals(property.Name, root, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Object)
                        return property.Value.Deserialize<T>(FortnoxStore.Json)!;
        }
        throw new FortnoxException(400, Codes.MissingField, $"The request body must be {{\"{root}\": {{...}}}}");
    }

    private static IResult One(string root, object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(new Dictionary<string, object> { [root] = value }, FortnoxStore.Json), "application/json", Encoding.UTF8, status);

    /// <summary>A list page with its MetaInformation; limit (default 100, at most 500) and page (from 1) as Fortnox pages.</summary>
    private static IResult Many<T>(string root, IEnumerable<T> items, IQueryCollection query)
    {
        int Number(string name, int fallback, int max)
        {
            var text = query[name].ToString();
            if (text.Length == 0)
                return fallback;
            return int.TryParse(text, out var value) && value >= 1 && value <= max
                ? value : throw new FortnoxException(400, Codes.InvalidValue, $"{name} must be a number from 1 to {max}");
        }
        var limit = Number("limit", 100, 500);
        var page = Number("page", 1, int.MaxValue);
        var all = items.ToList();
        var meta = new Dictionary<string, int>
        {
            ["@TotalResources"] = all.Count,
            ["@TotalPages"] = Math.Max(1, (all.Count + limit - 1) / limit),
            ["@CurrentPage"] = page
        };
        var body = new Dictionary<string, object> { ["MetaInformation"] = meta, [root] = all.Skip((page - 1) * limit).Take(limit).ToList() };
        return Results.Text(JsonSerializer.Serialize(body, FortnoxStore.Json), "application/json", Encoding.UTF8);
    }

    private static IResult Pdf(HttpRequest request, string name, Func<byte[]> render)
    {
        var accept = request.Headers.Accept.ToString();
        if (accept.Length > 0 && !accept.Contains("application/pdf", StringComparison.OrdinalIgnoreCase) && !accept.Contains("*/*") && !accept.Contains("application/*"))
            return Error(406, "Only application/pdf can be returned for this resource");
        return Results.File(render(), "application/pdf", name + ".pdf");
    }

    private static IResult Error(int status, string message, int code = 0)
    {
        var information = new Dictionary<string, object> { ["error"] = 1, ["message"] = message };
        if (code > 0)
            information["code"] = code;
        return Results.Text(JsonSerializer.Serialize(new { ErrorInformation = information }, FortnoxStore.Json), "application/json", Encoding.UTF8, status);
    }
}
