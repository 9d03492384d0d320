/*
 * Disconnects a store from Fortnox by erasing its stored connection state and the company details
 * saved as plugin settings for that store id. State values are removed first, then the settings
 * are loaded so each company property can be deleted on its own, and the settings cache is cleared
 * last.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Data;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Methods

    /// <summary>
    /// Delete plugin settings
    /// </summary>
    /// <param name="storeId">Store id</param>
    public async Task DeleteConnectionValuesAsync(int storeId)
    {
        // Removes the access and refresh token values, their timestamps, the granted scopes and
        // any recorded connection error in one call.
        await _stateService.DeleteValuesAsync(storeId,
        [
            FortnoxStateNames.AccessToken,
            FortnoxStateNames.RefreshToken,
            FortnoxStateNames.AccessTokenExpiresOnUtc,
            FortnoxStateNames.RefreshTokenIssuedOnUtc,
            FortnoxStateNames.GrantedScopes,
            FortnoxStateNames.ConnectionError
        ]);
        // The loaded instance only tells DeleteSettingAsync which properties to remove, so the
        // store's other settings, such as the export trigger, are kept.
        var fortnoxSettings = await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>(storeId);

        // Each company detail is deleted for this store id only; values stored for other stores
        // are not touched.
        await _settingService.DeleteSettingAsync(fortnoxSettings, x => x.CompanyName, storeId);
        await _settingService.DeleteSettingAsync(fortnoxSettings, x => x.OrganizationNumber, storeId);
        await _settingService.DeleteSettingAsync(fortnoxSettings, x => x.CompanyVatNumber, storeId);
        await _settingService.DeleteSettingAsync(fortnoxSettings, x => x.DatabaseNumber, storeId);
        await _settingService.DeleteSettingAsync(fortnoxSettings, x => x.AccountingMethod, storeId);
        await _settingService.DeleteSettingAsync(fortnoxSettings, x => x.ConnectedOnUtc, storeId);

        // Without this, later LoadSettingAsync calls could still return the deleted company values
        // from the cache.
        await _settingService.ClearCacheAsync();
    }
    #endregion
}
