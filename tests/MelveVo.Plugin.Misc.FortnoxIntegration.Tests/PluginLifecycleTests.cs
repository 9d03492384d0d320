/*
 * Drives install, uninstall and update through IPluginService against a fresh shop. Each result is
 * checked through a shared helper that reads the settings, a localized resource, the email
 * template, the active widget list and the export schedule task, and demands that they agree. The
 * update test first winds the stored version, the installed marker and one resource back, then
 * checks that the update restores all of them.
 */
using LinqToDB;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using LinqToDB.Data;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The plugin's install (job 1), uninstall (job 2) and update (job 3) through IPluginService, as the host runs them
/// </summary>
public class PluginLifecycleTests
{
    /// <summary>
    /// Builds five flags, one per install marker: the stored version is "101", the Order resource
    /// reads "Order", the email template exists, the widget is active, and an enabled export task
    /// exists whose type resolves in the plugin assembly to an IScheduleTask.
    /// </summary>
    private static async Task<bool> InstalledPartsExistAsync(IServiceProvider services)
    {
        var settings = await services.GetRequiredService<ISettingService>().GetAllSettingsAsync();
        var parts = new[]
        {
            settings.Any(setting => setting.Name == "fortnoxintegrationsettings.version" && setting.Value == "101"),
            await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.Order") == "Order",
            (await services.GetRequiredService<IMessageTemplateService>().GetMessageTemplatesByNameAsync(Messages.EmailTemplateName)).Any(),
            (await services.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(PluginLog.SystemName),
            await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(FortnoxIntegrationDefaults.TaskType) is { Enabled: true } task
                && typeof(IScheduleTask).IsAssignableFrom(typeof(FortnoxIntegrationPlugin).Assembly.GetType(task.Type))
        };

        // All flags must be true or all false, so a half-done install or uninstall fails and lists
        // the flags, for example "True, True, False, True, True"; given that, the first flag
        // stands for every other one.
        Assert.True(parts.All(part => part) || parts.All(part => !part), "install parts: " + string.Join(", ", parts));
        return parts[0];
    }

    [Fact]
    public async Task Install_CreatesTablesSettingsResourcesTemplateWidgetAndExportTask()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        // A LinqToDB connection built from the host's DataOptions queries sqlite_master directly
        // for the table names.
        using var db = new DataConnection(scope.ServiceProvider.GetRequiredService<DataOptions>());
        var tables = db.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();

        // The five plugin tables must be among the database's tables; the host's own tables may
        // also be present.
        Assert.Subset(tables.ToHashSet(), new[] { "FortnoxOrderSync", "FortnoxRefundSync", "FortnoxLog", "FortnoxTaxMapping", "FortnoxState" }.ToHashSet());
        Assert.True(await InstalledPartsExistAsync(scope.ServiceProvider));
    }

    [Fact]
    public async Task Uninstall_RemovesWhatInstallCreated()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();

        // The trial start is dated 10 days ago before uninstalling, so the trial end read next has
        // a known value to compare after the reinstall.
        await scope.ServiceProvider.GetRequiredService<IFortnoxStateService>().SetValueAsync(FortnoxStateNames.TrialStartedOnUtc, DateTime.UtcNow.AddDays(-10), 0);
        var trialEnd = scope.ServiceProvider.GetRequiredService<TestDataPlugin>().GetTrialPeriodEnd();
        var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);

        await pluginService.UninstallPluginAsync(descriptor);

        Assert.False(await InstalledPartsExistAsync(scope.ServiceProvider));
        // Once uninstalled, the lookup by system name gives null, so the descriptor read
        // beforehand is the one handed to InstallPluginAsync.
        Assert.Null(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName));

        // a reinstall does not start the trial period again
        await pluginService.InstallPluginAsync(descriptor);
        // TestDataPlugin is resolved again from a new scope after the reinstall; its trial end
        // must equal the one read before the uninstall.
        using var reinstalled = scope.ServiceProvider.CreateScope();
        Assert.Equal(trialEnd, reinstalled.ServiceProvider.GetRequiredService<TestDataPlugin>().GetTrialPeriodEnd());
    }

    [Fact]
    public async Task Update_FromAnOlderVersion_UpgradesTheStoredVersionAndResources()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var services = scope.ServiceProvider;
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>();
        // The stored version, the installed marker ("1.00") and the Order resource are each set
        // back, so the update has every part to restore.
        settings.Version = 100;
        await settingService.SaveSettingAsync(settings);
        var installed = (await settingService.GetAllSettingsAsync()).Single(setting => setting.Name == PluginService.InstalledSettingPrefix + PluginLog.SystemName.ToLowerInvariant());
        installed.Value = "1.00";
        // The marker is written through the repository rather than ISettingService.
        await services.GetRequiredService<IRepository<Nop.Core.Domain.Configuration.Setting>>().UpdateAsync(installed);
        await services.GetRequiredService<IRepository<LocaleStringResource>>().DeleteAsync(resource => resource.ResourceName == "Plugins.MelveVo.FortnoxIntegration.Order");
        // Dropping the cached localization entries makes later reads find the deleted resource
        // missing instead of a cached copy.
        await services.GetRequiredService<IStaticCacheManager>().RemoveByPrefixAsync("Nop.localization");

        var pluginService = services.GetRequiredService<IPluginService>();
        var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
        await pluginService.UpdatePluginAsync(descriptor);

        // The setting cache is cleared so the version is read as the update left it in the
        // database.
        await settingService.ClearCacheAsync();
        Assert.Equal(101, (await settingService.LoadSettingAsync<FortnoxIntegrationSettings>()).Version);
        // The installed marker must now hold the descriptor's version instead of "1.00".
        Assert.Contains(await settingService.GetAllSettingsAsync(), setting => setting.Name == installed.Name && setting.Value == descriptor.Version);
        Assert.True(await InstalledPartsExistAsync(services));
    }
}
