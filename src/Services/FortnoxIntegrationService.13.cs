using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Represents the FortnoxIntegrationService
/// </summary>
/// <param name="logger"></param>
/// <param name="httpClientFactory"></param>
/// <param name="fortnoxIntegrationSettingsService"></param>
/// <param name="settingService"></param>
/// <param name="localizationService"></param>
public partial class FortnoxIntegrationService(
    ILogger logger,
    IHttpClientFactory httpClientFactory,
    IFortnoxIntegrationSettingsService fortnoxIntegrationSettingsService,
    ISettingService settingService,
    ILocalizationService localizationService) : IFortnoxIntegrationService
{
    #region Methods

    /// <summary>
    /// Disconnects from Fortnox
    /// </summary>
    /// <param name="storeId">The store ident.</param>
    /// <returns>The <see cref="Task"/></returns>
    public async Task DisconnectFromFortnoxAsync(int storeId)
    {
        await fortnoxIntegrationSettingsService.SetValueAsync(FortnoxApiSettingConstants.AccessToken, string.Empty, storeId);

        await fortnoxIntegrationSettingsService.SetValueAsync(FortnoxApiSettingConstants.RefreshToken, string.Empty, storeId);

        await fortnoxIntegrationSettingsService.SetValueAsync(FortnoxApiSettingConstants.AccessTokenExpirationDateTime, default(DateTime?), storeId);

        await fortnoxIntegrationSettingsService.SetValueAsync(FortnoxApiSettingConstants.RefreshTokenExpirationDateTime, default(DateTime?), storeId);

        await fortnoxIntegrationSettingsService.SetValueAsync(FortnoxApiSettingConstants.AuthorizationCode, string.Empty, storeId);

        await fortnoxIntegrationSettingsService.SetValueAsync(FortnoxApiSettingConstants.BaseUrl, string.Empty, storeId);

        var fortnoxIntegrationSettings = await settingService.LoadSettingAsync<FortnoxIntegrationSettings>(storeId);

        fortnoxIntegrationSettings.CompanyName = string.Empty;

        fortnoxIntegrationSettings.OrganizationNumber = string.Empty;

        fortnoxIntegrationSettings.CompanyVatNumber = string.Empty;

        fortnoxIntegrationSettings.DatabaseNumber = 0;

        fortnoxIntegrationSettings.AccountingMethod = string.Empty;

        fortnoxIntegrationSettings.ConnectedOnUtc = default;

        await settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.CompanyName, storeId, clearCache: false);

        await settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.OrganizationNumber, storeId, clearCache: false);

        await settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.CompanyVatNumber, storeId, clearCache: false);

        await settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.DatabaseNumber, storeId, clearCache: false);

        await settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.AccountingMethod, storeId, clearCache: false);

        await settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.ConnectedOnUtc, storeId, clearCache: false);

        await settingService.ClearCacheAsync();
    }

    #endregion
}
