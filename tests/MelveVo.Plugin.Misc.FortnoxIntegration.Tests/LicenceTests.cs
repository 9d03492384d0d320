using LicenceServer;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The licence-server stand-in, started once for the licence tests
/// </summary>
public sealed class LicenceServerFixture : IAsyncLifetime
{
    private WebApplication _app;

    public string Url { get; private set; }

    public async Task InitializeAsync() => (_app, Url) = await LicenceServerApp.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// The plugin's licence (TestDataPlugin): the trial period, its end, and the licence server's refusals
/// </summary>
public class LicenceTests : IClassFixture<LicenceServerFixture>
{
    private readonly LicenceServerFixture _licenceServer;

    public LicenceTests(LicenceServerFixture licenceServer)
    {
        _licenceServer = licenceServer;
    }

    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task FreshInstall_IsWithinItsTrial_AndExportsAreNotBlocked()
    {
        using var scope = PluginFixture.CreateScope();
        var licence = Get<TestDataPlugin>(scope);

        Assert.Equal(LicenseStatus.Unregistered, await licence.GetLicenseStatusAsync());
        Assert.Equal(DateTime.UtcNow.AddDays(FortnoxIntegrationDefaults.TrialPeriodDays).ToString("yyyy-MM-dd"), licence.GetTrialPeriodEnd());
        Assert.True(await Get<IFortnoxStateService>(scope).ValueExistsAsync(FortnoxStateNames.TrialStartedOnUtc, 0));

        var run = await Get<IFortnoxIntegrationService>(scope).ExportOrdersAsync(waitForRun: true);
        Assert.Empty(run.Errors);
    }

    [Fact]
    public async Task TrialWhosePeriodIsOver_IsTrialExpired_AndBlocksExportsWithItsMessage()
    {
        using var scope = PluginFixture.CreateScope();
        await Get<IFortnoxStateService>(scope).SetValueAsync(FortnoxStateNames.TrialStartedOnUtc,
            DateTime.UtcNow.AddDays(-FortnoxIntegrationDefaults.TrialPeriodDays - 1), 0);
        var licence = Get<TestDataPlugin>(scope);

        Assert.Equal(LicenseStatus.TrialExpired, await licence.GetLicenseStatusAsync());
        var message = await licence.GetMessageAboutLicenceAsync();
        Assert.False(string.IsNullOrWhiteSpace(message));

        var run = await Get<IFortnoxIntegrationService>(scope).ExportOrdersAsync(waitForRun: true);
        Assert.Equal(new[] { message }, run.Errors);
    }

    [Fact]
    public async Task SerialNumberSentForRegistration_IsRefused_AndTheRefusalShowsInGetErrors()
    {
        using var scope = PluginFixture.CreateScope();
        var settingService = Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>(0);
        settings.SerialNumber = "FNX-0000-1111";
        await settingService.SaveSettingAsync(settings, x => x.SerialNumber);
        FortnoxIntegrationDefaults.LicenceServerUrl = _licenceServer.Url;
        var licence = Get<TestDataPlugin>(scope);

        await licence.RefreshRegisterAsync();

        Assert.Contains(LicenceServerApp.RefusalMessage, licence.GetErrors());
        Assert.Equal(LicenseStatus.BadSerialNumber, await licence.GetLicenseStatusAsync());
    }

    [Fact]
    public async Task TrialRenewal_IsRefused()
    {
        using var scope = PluginFixture.CreateScope();
        FortnoxIntegrationDefaults.LicenceServerUrl = _licenceServer.Url;
        var licence = Get<TestDataPlugin>(scope);

        Assert.False(await licence.RenewTrialPeriodAsync());

        Assert.True(licence.HasErrors());
        Assert.Contains(LicenceServerApp.RefusalMessage, licence.GetErrors());
    }
}
