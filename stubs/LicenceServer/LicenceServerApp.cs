// Stand-in for the plugin's licence server: it refuses every request, so the plugin runs only within its trial.
namespace LicenceServer;

/// <summary>
/// Builds the licence-server stand-in: every request, whatever its path or method, is answered 403 with
/// {"error": RefusalMessage}
/// </summary>
public static class LicenceServerApp
{
    public const string RefusalMessage = "The licence server refuses the request: this stand-in confirms no licence and renews no trial.";

    /// <summary>
    /// Builds the app; without --urls it listens on http://127.0.0.1:5082
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5082");

        var app = builder.Build();
        app.Run(async context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new Refusal(RefusalMessage));
        });

        return app;
    }

    /// <summary>
    /// Starts the stand-in in-process (e.g. on "http://127.0.0.1:0") and returns it with the address it listens on
    /// </summary>
    public static async Task<(WebApplication app, string url)> StartAsync(string urls = "http://127.0.0.1:0")
    {
        var app = Build(["--urls", urls]);
        await app.StartAsync();

        return (app, app.Urls.First());
    }

    private record Refusal(string error);
}
