/*
 * Wipes one store id's Fortnox connection. The token, expiry, authorization code and base URL
 * state values are overwritten with empty values rather than deleted, and the company identity
 * settings are blanked and saved for the same store id. Each setting is saved with clearCache off,
 * and the settings cache is cleared once at the end.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Represents the FortnoxIntegrationService
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Methods

    /// <summary>
    /// Disconnects from Fortnox
    /// </summary>
    /// <param name="storeId">The store ident.</param>
    /// <returns>The <see cref="Task"/></returns>
    public async Task ClearConnectionValuesAsync(int storeId)
    {
        await _stateService.SetValueAsync(FortnoxStateNames.AccessToken, string.Empty, storeId);

        await _stateService.SetValueAsync(FortnoxStateNames.RefreshToken, string.Empty, storeId);

        await _stateService.SetValueAsync(FortnoxStateNames.AccessTokenExpiresOnUtc, default(DateTime?), storeId);

        await _stateService.SetValueAsync(FortnoxStateNames.RefreshTokenIssuedOnUtc, default(DateTime?), storeId);

        await _stateService.SetValueAsync(FortnoxStateNames.AuthorizationCode, string.Empty, storeId);

        await _stateService.SetValueAsync(FortnoxStateNames.BaseUrl, string.Empty, storeId);

        // Loaded for the same store id whose state values were just blanked.
        var fortnoxIntegrationSettings = await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>(storeId);

        fortnoxIntegrationSettings.CompanyName = string.Empty;

        fortnoxIntegrationSettings.OrganizationNumber = string.Empty;

        fortnoxIntegrationSettings.CompanyVatNumber = string.Empty;

        // A database number of 0 makes IsConnected false for these settings.
        fortnoxIntegrationSettings.DatabaseNumber = 0;

        fortnoxIntegrationSettings.AccountingMethod = string.Empty;

        fortnoxIntegrationSettings.ConnectedOnUtc = default;

        // Only the six blanked properties are written under storeId; the store's other settings
        // are left as they are.
        await _settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.CompanyName, storeId, clearCache: false);

        await _settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.OrganizationNumber, storeId, clearCache: false);

        await _settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.CompanyVatNumber, storeId, clearCache: false);

        await _settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.DatabaseNumber, storeId, clearCache: false);

        await _settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.AccountingMethod, storeId, clearCache: false);

        await _settingService.SaveSettingAsync(fortnoxIntegrationSettings, currentSettings => currentSettings.ConnectedOnUtc, storeId, clearCache: false);

        // Cleared after all the saves, so later loads read the blanked values.
        await _settingService.ClearCacheAsync();
    }

    #endregion
}
