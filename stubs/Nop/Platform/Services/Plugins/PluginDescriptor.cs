// Stand-in for nopCommerce (Nop.Services.Plugins): written from the plugin's calls, not nopCommerce's code.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Nop.Services.Plugins;

/// <summary>
/// A plugin's description, read from its plugin.json; Installed is filled in by IPluginService from the database
/// </summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }

    public string FriendlyName { get; set; }

    public string Version { get; set; }

    public string Description { get; set; }

    public string FileName { get; set; }

    [JsonIgnore]
    public bool Installed { get; set; }

    /// <summary>
    /// The plugin class (the IPlugin implementation of the plugin's assembly)
    /// </summary>
    [JsonIgnore]
    public Type PluginType { get; set; }

    /// <summary>
    /// Reads a plugin.json file; the plugin class is looked up in the assembly when one is given
    /// </summary>
    public static PluginDescriptor ReadFromFile(string pluginJsonPath, Assembly assembly = null)
    {
        var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(pluginJsonPath))
            ?? throw new InvalidOperationException($"'{pluginJsonPath}' holds no plugin description.");

        descriptor.PluginType = assembly?.GetTypes()
            .FirstOrDefault(type => type.IsClass && !type.IsAbstract && typeof(IPlugin).IsAssignableFrom(type));

        return descriptor;
    }

    /// <summary>
    /// Creates the plugin from the services of the scope
    /// </summary>
    public virtual TPlugin Instance<TPlugin>(IServiceProvider serviceProvider) where TPlugin : class, IPlugin
    {
        if (PluginType == null)
            throw new InvalidOperationException($"The plugin '{SystemName}' has no plugin type.");

        var plugin = (TPlugin)ActivatorUtilities.CreateInstance(serviceProvider, PluginType);
        plugin.PluginDescriptor = this;

        return plugin;
    }
}
