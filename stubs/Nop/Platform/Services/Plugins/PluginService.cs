// Stand-in for nopCommerce (Nop.Services.Plugins): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Services.Plugins;

/// <summary>
/// Plugins known to the application (every PluginDescriptor registered as a service); the installed
/// state and version live in the Setting table ("pluginsinfo.installed.&lt;systemname&gt;" = version, store 0)
/// </summary>
public interface IPluginService
{
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

    Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin;

    /// <summary>
    /// Instances of the plugins (created in the current scope)
    /// </summary>
    Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin;

    /// <summary>
    /// Runs the plugin's InstallAsync and marks it installed with the descriptor's version
    /// </summary>
    Task InstallPluginAsync(PluginDescriptor descriptor);

    /// <summary>
    /// Runs the plugin's UninstallAsync and marks it not installed; its tables stay (the trial start in its state table with them)
    /// </summary>
    Task UninstallPluginAsync(PluginDescriptor descriptor);

    /// <summary>
    /// Runs the plugin's UpdateAsync(installed version, descriptor version) when they differ and stores the new version
    /// </summary>
    Task UpdatePluginAsync(PluginDescriptor descriptor);
}

/// <summary>
/// nopCommerce keeps installed plugins in a plugins file under App_Data and applies installs,
/// uninstalls and updates at the next application start. This stub keeps that state as settings and
/// runs each change at once.
/// </summary>
public class PluginService : IPluginService
{
    public const string InstalledSettingPrefix = "pluginsinfo.installed.";

    private readonly IReadOnlyList<PluginDescriptor> _descriptors;
    private readonly IServiceProvider _serviceProvider;
    private readonly IRepository<Setting> _settingRepository;

    public PluginService(IEnumerable<PluginDescriptor> descriptors, IServiceProvider serviceProvider, IRepository<Setting> settingRepository)
    {
        _descriptors = descriptors.ToList();
        _serviceProvider = serviceProvider;
        _settingRepository = settingRepository;
    }

    #region Utilities

    protected static string GetInstalledKey(PluginDescriptor descriptor)
    {
        return (InstalledSettingPrefix + descriptor.SystemName).ToLowerInvariant();
    }

    protected virtual async Task<Setting> GetInstalledSettingAsync(PluginDescriptor descriptor)
    {
        var key = GetInstalledKey(descriptor);

        return (await _settingRepository.GetAllAsync(query => query.Where(setting => setting.Name == key && setting.StoreId == 0)))
            .FirstOrDefault();
    }

    protected virtual async Task SetInstalledAsync(PluginDescriptor descriptor, bool installed)
    {
        var setting = await GetInstalledSettingAsync(descriptor);
        if (!installed)
        {
            if (setting != null)
                await _settingRepository.DeleteAsync(setting);
        }
        else if (setting == null)
        {
            await _settingRepository.InsertAsync(new Setting { Name = GetInstalledKey(descriptor), Value = descriptor.Version, StoreId = 0 });
        }
        else
        {
            setting.Value = descriptor.Version;
            await _settingRepository.UpdateAsync(setting);
        }

        descriptor.Installed = installed;
    }

    #endregion

    #region Methods

    /// <summary>
    /// nopCommerce can also filter descriptors by store, customer, group and friendly name. This
    /// stub filters only by plugin type and installed state.
    /// </summary>
    public virtual async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin
    {
        var installed = (await _settingRepository.GetAllAsync(query => query.Where(setting => setting.Name.StartsWith(InstalledSettingPrefix))))
            .Select(setting => setting.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var result = new List<PluginDescriptor>();
        foreach (var descriptor in _descriptors.Where(descriptor => descriptor.PluginType != null && typeof(TPlugin).IsAssignableFrom(descriptor.PluginType)))
        {
            descriptor.Installed = installed.Contains(GetInstalledKey(descriptor));

            if (loadMode == LoadPluginsMode.All || descriptor.Installed)
                result.Add(descriptor);
        }

        return result;
    }

    public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
    {
        return (await GetPluginDescriptorsAsync<TPlugin>(loadMode))
            .FirstOrDefault(descriptor => string.Equals(descriptor.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase));
    }

    public virtual async Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin
    {
        return (await GetPluginDescriptorsAsync<TPlugin>(loadMode))
            .Select(descriptor => descriptor.Instance<TPlugin>(_serviceProvider))
            .ToList();
    }

    public virtual async Task InstallPluginAsync(PluginDescriptor descriptor)
    {
        if (await GetInstalledSettingAsync(descriptor) != null)
            return;

        _serviceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(descriptor.PluginType.Assembly);
        await descriptor.Instance<IPlugin>(_serviceProvider).InstallAsync();
        await SetInstalledAsync(descriptor, true);
    }

    public virtual async Task UninstallPluginAsync(PluginDescriptor descriptor)
    {
        if (await GetInstalledSettingAsync(descriptor) == null)
            return;

        await descriptor.Instance<IPlugin>(_serviceProvider).UninstallAsync();
        await SetInstalledAsync(descriptor, false);
    }

    public virtual async Task UpdatePluginAsync(PluginDescriptor descriptor)
    {
        var setting = await GetInstalledSettingAsync(descriptor);
        if (setting == null || setting.Value == descriptor.Version)
            return;

        await descriptor.Instance<IPlugin>(_serviceProvider).UpdateAsync(setting.Value, descriptor.Version);
        await SetInstalledAsync(descriptor, true);
    }

    #endregion
}
