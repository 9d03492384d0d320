using MelveVo.Plugin.Misc.FortnoxIntegration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop;
using Nop.Data.Migrations;
using Nop.Services.Plugins;
using NopHost;

// the engine (EngineContext) and the plugin's configured addresses are process-wide, as in nopCommerce
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The plugin as the host joins it: the composition helper over a fresh SQLite file, the seeded shop, the plugin installed
/// </summary>
public static class PluginFixture
{
    public static IServiceScope CreateScope(IDictionary<string, string> configuration = null)
    {
        var database = Path.Combine(Path.GetTempPath(), $"fortnox-tests-{Guid.NewGuid():N}.db");
        var provider = new ServiceCollection()
            .AddNop(new ConfigurationBuilder().AddInMemoryCollection(configuration ?? new Dictionary<string, string>()).Build(),
                $"Data Source={database}", Path.Combine(AppContext.BaseDirectory, "plugin.json"))
            .BuildServiceProvider()
            .StartNop();

        var scope = provider.CreateScope();
        ShopSeeder.SeedAsync(scope.ServiceProvider).GetAwaiter().GetResult();

        var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
        var descriptor = pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName, LoadPluginsMode.All).GetAwaiter().GetResult();
        if (descriptor != null)
            pluginService.InstallPluginAsync(descriptor).GetAwaiter().GetResult();
        else
            scope.ServiceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(PluginLog).Assembly);

        return scope;
    }
}
