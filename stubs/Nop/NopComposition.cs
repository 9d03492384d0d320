// Stand-in for nopCommerce's engine start-up: written from the plugin's needs, not nopCommerce's code.
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Commerce;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web;

namespace Nop;

/// <summary>
/// Registers the stand-in's services and a plugin the way nopCommerce's engine does; used by the host and the tests
/// </summary>
public static class NopComposition
{
    /// <summary>
    /// Adds every stand-in service over the SQLite database, then the plugin of the folder that holds plugin.json:
    /// its settings, descriptor, event consumers, schedule tasks and INopStartup registrations
    /// </summary>
    public static IServiceCollection AddNop(this IServiceCollection services, IConfiguration configuration, string connectionString, string pluginJsonPath)
    {
        services.AddSingleton(configuration);
        services.AddNopData(connectionString);
        services.AddNopPlatformServices();
        services.AddNopCommerceServices();
        services.AddNopWeb();

        var pluginFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pluginJsonPath))!, PluginDescriptor.ReadFromFile(pluginJsonPath).FileName);
        var assembly = Assembly.LoadFrom(pluginFile);
        services.AddSingleton(PluginDescriptor.ReadFromFile(pluginJsonPath, assembly));
        services.AddNopSettings(assembly);

        var startups = new List<INopStartup>();
        foreach (var type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
        {
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);

            if (typeof(IScheduleTask).IsAssignableFrom(type))
                services.AddScoped(type);

            if (typeof(INopStartup).IsAssignableFrom(type))
                startups.Add((INopStartup)Activator.CreateInstance(type)!);
        }

        foreach (var startup in startups.OrderBy(startup => startup.Order))
            startup.ConfigureServices(services, configuration);

        return services;
    }

    /// <summary>
    /// Makes the built provider the engine's, and creates the host's tables
    /// </summary>
    public static IServiceProvider StartNop(this IServiceProvider provider)
    {
        EngineContext.Current.ConfigureServiceProvider(provider);
        provider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(BaseEntity).Assembly);

        return provider;
    }
}
