// Stand-in for nopCommerce's admin plugin list: Configure (the plugin's GetConfigurationPageUrl), Install, Uninstall, Update.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Services.Plugins;

namespace NopHost.Controllers;

public record PluginRow(PluginDescriptor Descriptor, string InstalledVersion, string ConfigurationUrl);

[Area("Admin")]
public class PluginController : Controller
{
    private readonly INotificationService _notificationService;
    private readonly IPluginService _pluginService;
    private readonly IServiceProvider _serviceProvider;
    private readonly Nop.Services.Configuration.ISettingService _settingService;

    public PluginController(INotificationService notificationService, IPluginService pluginService, IServiceProvider serviceProvider,
        Nop.Services.Configuration.ISettingService settingService)
    {
        _notificationService = notificationService;
        _pluginService = pluginService;
        _serviceProvider = serviceProvider;
        _settingService = settingService;
    }

    public async Task<IActionResult> List()
    {
        var rows = new List<PluginRow>();
        var settings = await _settingService.GetAllSettingsAsync();
        foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All))
        {
            // In this stub the installed version comes from a store-0 setting named
            // InstalledSettingPrefix plus the system name, with case ignored; nopCommerce itself
            // keeps its installed plugins in App_Data/plugins.json, not in settings.
            var installedVersion = settings.FirstOrDefault(setting => setting.StoreId == 0
                && string.Equals(setting.Name, PluginService.InstalledSettingPrefix + descriptor.SystemName, StringComparison.OrdinalIgnoreCase))?.Value;
            rows.Add(new PluginRow(descriptor, installedVersion,
                descriptor.Installed ? descriptor.Instance<IPlugin>(_serviceProvider).GetConfigurationPageUrl() : null));
        }

        return View(rows);
    }

    [HttpPost]
    public async Task<IActionResult> Change(string systemName, string change)
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All);
        if (descriptor == null)
            return NotFound();

        try
        {
            await (change switch
            {
                "install" => _pluginService.InstallPluginAsync(descriptor),
                "uninstall" => _pluginService.UninstallPluginAsync(descriptor),
                _ => _pluginService.UpdatePluginAsync(descriptor)
            });
            _notificationService.SuccessNotification($"{descriptor.FriendlyName}: {change} done.");
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToAction(nameof(List));
    }
}
