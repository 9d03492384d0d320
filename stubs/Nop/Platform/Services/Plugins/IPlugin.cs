// Stand-in for nopCommerce (Nop.Services.Plugins): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Services.Plugins;

/// <summary>
/// A plugin
/// </summary>
public interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }

    string GetConfigurationPageUrl();

    Task InstallAsync();

    Task UninstallAsync();

    Task UpdateAsync(string currentVersion, string targetVersion);
}

/// <summary>
/// Base class of plugins
/// </summary>
public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;

    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}

public enum LoadPluginsMode
{
    All = 0,
    InstalledOnly = 10
}
