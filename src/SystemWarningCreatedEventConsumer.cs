/*
 * Adds this plugin's entries to the admin system-warning list. One is a licence message, when one
 * is returned. The other names every store whose enabled Fortnox connection reports an error and
 * links to the reconnect page. Store errors that match an enabled all-stores error are shown once
 * as "(All stores)".
 */
using System.Net;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Nop.Core;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.FortnoxIntegration;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IFortnoxStateService _stateService;
    private readonly IStoreService _storeService;
    private readonly IWebHelper _webHelper;
    private readonly TestDataPlugin _vsn;

    public SystemWarningCreatedEventConsumer(
        ILocalizationService localizationService,
        IFortnoxStateService stateService,
        IStoreService storeService,
        IWebHelper webHelper,
        TestDataPlugin vsn)
    {
        _localizationService = localizationService;
        _stateService = stateService;
        _storeService = storeService;
        _webHelper = webHelper;
        _vsn = vsn;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var licenceMessage = await _vsn.GetMessageAboutLicenceAsync();
        // The licence text is added with encoding turned off, so it appears as returned.
        if (!string.IsNullOrEmpty(licenceMessage))
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.Recommendation,
                Text = PluginLog.SystemName + ": " + licenceMessage,
                DontEncode = true
            });

        // Any exception in the connection check is discarded, so the warnings page still renders,
        // just without this entry.
        try
        {
            var lostStores = new List<string>();
            // Store id 0 holds the settings shared by all stores.
            var allStoresSettings = await _stateService.LoadSettingsAsync(0);
            if (allStoresSettings.Enabled && !string.IsNullOrWhiteSpace(allStoresSettings.ConnectionError))
                lostStores.Add("(All stores)");

            foreach (var store in await _storeService.GetAllStoresAsync())
            {
                var settings = await _stateService.LoadSettingsAsync(store.Id);
                if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.ConnectionError))
                    continue;

                // With the all-stores setting enabled and in error "X", a store in error "X" is
                // left out and a store in error "Y" is listed. With all-stores disabled, every
                // enabled store in error is listed.
                if (!allStoresSettings.Enabled || !string.Equals(settings.ConnectionError, allStoresSettings.ConnectionError, StringComparison.Ordinal))
                    lostStores.Add(store.Name);
            }

            if (lostStores.Count == 0)
                return;

            // The localized resource receives the comma-joined store names in its {0} placeholder.
            var message = string.Format(
                await _localizationService.GetResourceAsync("Admin.Plugins.Misc.FortnoxIntegration.ConnectionWarning"),
                string.Join(", ", lostStores));
            // Encoding is turned off for the whole text, so the message and button label are
            // HTML-encoded here by hand and only the anchor markup stays raw.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.Recommendation,
                Text = PluginLog.SystemName + ": " + WebUtility.HtmlEncode(message) +
                    $" <a href=\"{_webHelper.GetStoreLocation()}{FortnoxIntegrationDefaults.ReconnectPath}\">" +
                    WebUtility.HtmlEncode(await _localizationService.GetResourceAsync("Admin.Plugins.Misc.FortnoxIntegration.Button.Reconnect")) +
                    "</a>",
                DontEncode = true
            });
        }
        catch
        {
        }
    }
}
