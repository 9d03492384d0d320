// Stand-in for the nopCommerce application (the start): loads and runs the plugin.
using System.Reflection;
using System.Runtime.Loader;
using Nop;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using NopHost;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
Directory.CreateDirectory(Path.Combine(contentRoot, "App_Data"));

// the plugin is loaded from its folder, as nopCommerce loads it (its own dependencies from there too)
var pluginFolder = Path.Combine(contentRoot, "Plugins", "MelveVo.Plugin.Misc.FortnoxIntegration");
var pluginJson = Path.Combine(pluginFolder, "plugin.json");
if (!File.Exists(pluginJson))
    throw new FileNotFoundException($"The plugin is not in {pluginFolder}; start the host with run.sh, which builds and copies it there.", pluginJson);
AssemblyLoadContext.Default.Resolving += (context, name) =>
    File.Exists(Path.Combine(pluginFolder, name.Name + ".dll")) ? context.LoadFromAssemblyPath(Path.Combine(pluginFolder, name.Name + ".dll")) : null;
var pluginAssembly = Assembly.LoadFrom(Path.Combine(pluginFolder, PluginDescriptor.ReadFromFile(pluginJson).FileName));

builder.Services.AddNop(builder.Configuration, $"Data Source={Path.Combine(contentRoot, "App_Data", "nop.db")}", pluginJson);
builder.Services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation(options => options.AdditionalReferencePaths.Add(pluginAssembly.Location));
builder.Services.AddHostedService<ScheduleTaskRunner>();

var app = builder.Build();
app.Services.StartNop();

// the shop, then the plugin's migrations and InstallAsync (once; the installed state is kept in the database)
await using (var scope = EngineContext.Current.CreateScope())
{
    await ShopSeeder.SeedAsync(scope.ServiceProvider);
    var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
    foreach (var descriptor in await pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All))
        await pluginService.InstallPluginAsync(descriptor);
}

// Here Configure runs only for the plugin assembly's INopStartup classes, in the order the
// assembly lists them and before UseRouting; nopCommerce finds startups in all assemblies and
// sorts them by their Order.
foreach (var startup in pluginAssembly.GetTypes().Where(type => typeof(INopStartup).IsAssignableFrom(type) && !type.IsAbstract))
    ((INopStartup)Activator.CreateInstance(startup)!).Configure(app);

app.UseRouting();
app.MapNopAdminAreaRoute();
app.MapGet("/", () => Results.Redirect("/Admin"));
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"nopCommerce stand-in ready: open {app.Urls.FirstOrDefault()}/Admin"));
app.Run();
