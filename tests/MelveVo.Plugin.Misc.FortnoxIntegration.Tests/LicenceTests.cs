/*
 * Each test starts a fresh shop, changes one input the licence check reads (the trial start in the
 * plugin's state, or the saved serial number), then asks TestDataPlugin for its status and message
 * and checks how the refusal shows up elsewhere.
 */
using LicenceServer;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The plugin's licence (TestDataPlugin): the end of the trial period, and the licence server's refusal of a registration
/// </summary>
public class LicenceTests
{
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task TrialWhosePeriodIsOver_IsTrialExpired_AndBlocksExportsWithItsMessage()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        // Dating the trial start one day more than TrialPeriodDays ago, for store 0, puts the
        // trial end one day behind now.
        await Get<IFortnoxStateService>(scope).SetValueAsync(FortnoxStateNames.TrialStartedOnUtc,
            DateTime.UtcNow.AddDays(-FortnoxIntegrationDefaults.TrialPeriodDays - 1), 0);
        var licence = Get<TestDataPlugin>(scope);

        Assert.Equal(LicenseStatus.TrialExpired, await licence.GetLicenseStatusAsync());
        var message = await licence.GetMessageAboutLicenceAsync();
        Assert.False(string.IsNullOrWhiteSpace(message));

        // The run is awaited, and its only error must be exactly the licence message, so no order
        // work adds errors of its own.
        var run = await Get<IFortnoxIntegrationService>(scope).ExportOrdersAsync(waitForRun: true);
        Assert.Equal(new[] { message }, run.Errors);
    }

    [Fact]
    public async Task SerialNumberSentForRegistration_IsRefused_AndTheRefusalShowsInGetErrors()
    {
        await using var shop = await ShopHost.StartAsync();
        var scope = shop.Scope;
        var settingService = Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>(0);
        settings.SerialNumber = "FNX-0000-1111";
        // Only SerialNumber is saved, for store 0.
        await settingService.SaveSettingAsync(settings, x => x.SerialNumber);
        var licence = Get<TestDataPlugin>(scope);

        // The registration goes to the licence server address that ShopHost configured.
        await licence.RefreshRegisterAsync();

        Assert.Contains(LicenceServerApp.RefusalMessage, licence.GetErrors());
        Assert.Equal(LicenseStatus.BadSerialNumber, await licence.GetLicenseStatusAsync());
    }
}
