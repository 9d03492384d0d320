/*
 * Drives the plugin's admin configuration page end to end through the shop host's browser, parsing
 * each answer with AngleSharp and asserting on the rendered markup, the notifications and the
 * stored settings. A test opens the page, submits one of its forms with a named button, follows
 * the redirect and reads the result. AuthorizeAsync and ConnectAsync run the OAuth round trip
 * against the in-process Fortnox server whenever a test needs a live connection. Every test in the
 * class shares the one ShopHost fixture, so settings, the connection and the log written by one
 * test stay in place for the next.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using LicenceServer;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The configuration page (FortnoxIntegrationSettingsController) as the admin uses it in the host: one shop for the class,
/// each test connecting it where it needs the connection
/// </summary>
public class ConfigurationPageTests : IClassFixture<ShopHost>
{
    /// <summary>
    /// Path of the configure action; tests open it directly and SettingsForm finds the settings
    /// form by this suffix.
    /// </summary>
    private const string Page = "/Admin/FortnoxIntegrationSettings/Configure";
    /// <summary>
    /// Company name the connected Fortnox account reports; the connect and test-connection
    /// notifications and the page body must contain it.
    /// </summary>
    private const string Company = "Testbolaget Melve AB";

    private readonly ShopHost _shop;

    public ConfigurationPageTests(ShopHost shop)
    {
        _shop = shop;
    }

    #region Utilities

    /// <summary>
    /// The page holds several forms (store scope, restore resources), so the settings form is
    /// picked by the end of its action URL.
    /// </summary>
    private static IHtmlFormElement SettingsForm(IHtmlDocument page) => page.QuerySelector<IHtmlFormElement>($"form[action$='{Page}']")!;

    /// <summary>
    /// Expected texts are read through the localization service, so assertions follow the installed
    /// resources rather than fixed strings.
    /// </summary>
    private Task<string> TextAsync(string key) => _shop.Get<ILocalizationService>().GetResourceAsync(key);

    /// <summary>
    /// Reads the trial end date by walking the markup from the licence status element to its
    /// parent, the parent's next sibling and that sibling's last child; a change to that layout
    /// breaks this helper.
    /// </summary>
    private static string TrialEnd(IHtmlDocument page) => page.QuerySelector("#licence-status")!.ParentElement!.NextElementSibling!.LastElementChild!.TextContent;

    /// <summary>
    /// Filtered on type as well as name, so only the checkbox itself is read and not another input
    /// that shares its name.
    /// </summary>
    private static bool IsChecked(IHtmlFormElement form, string name) => form.QuerySelector<IHtmlInputElement>($"input[name='{name}'][type='checkbox']")!.IsChecked;

    /// <summary>
    /// Enters the stand-in's client, clicks Connect and lets the browser follow the stand-in's approval: the callback address
    /// </summary>
    private async Task<Uri> AuthorizeAsync()
    {
        // Puts the connect fields (enabled, client credentials, PKCE) into the settings form; the
        // connect button's answer is expected to redirect to the authorization endpoint.
        var form = ShopHost.Fill(SettingsForm(await _shop.OpenAsync(Page)),
            ("Enabled", "true"), ("ClientId", "nop-fortnox-standin"), ("ClientSecret", "standin-secret-0123456789"), ("UsePkce", "true"));
        var authorize = await _shop.SubmitAsync(form, "connect");

        // A separate client with redirects off, so the authorization server's redirect back to the
        // shop is read from the Location header instead of being followed.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = (await browser.GetAsync(authorize.Headers.Location)).Headers.Location!;
        // The redirect must point at the plugin's callback path; the returned URI still carries
        // the code and state query values, which Connect_CompletesTheCallback reuses.
        Assert.EndsWith(FortnoxIntegrationDefaults.AuthorizationPath, back.GetLeftPart(UriPartial.Path));
        return back;
    }

    private async Task<IHtmlDocument> ConnectAsync()
    {
        // Opening the callback in the shop's own browser lets the plugin exchange the code, and
        // the success notification then names the company.
        var page = await _shop.OpenAsync((await AuthorizeAsync()).ToString());
        Assert.Contains(ShopHost.Notifications(page, "Success"), notification => notification.Contains(Company));
        return page;
    }

    #endregion

    [Fact]
    public async Task Configure_ShowsTheConnectionTheListsFromFortnoxAndTheLicence()
    {
        // Before connecting, the page shows the not-connected text.
        var page = await _shop.OpenAsync(Page);
        Assert.Contains(await TextAsync("Plugins.MelveVo.FortnoxIntegration.Configure.NotConnected"), page.Body!.TextContent);

        page = await ConnectAsync();

        Assert.DoesNotContain(await TextAsync("Plugins.MelveVo.FortnoxIntegration.Configure.NotConnected"), page.Body!.TextContent);
        // Once connected, the page shows the company name with its organisation number, a
        // terms-of-payment list read from Fortnox, and the licence block.
        Assert.Contains($"{Company} 556677-8899", page.Body.TextContent);
        var terms = page.QuerySelector<IHtmlSelectElement>("select[name='TermsOfPaymentPaid']")!.Options.Select(option => option.Value);
        Assert.Contains("30", terms);
        Assert.Equal(nameof(LicenseStatus.Unregistered), page.QuerySelector("#licence-status")!.TextContent);
        // A fresh install is unregistered, and its trial ends TrialPeriodDays after today in UTC,
        // rendered as yyyy-MM-dd.
        Assert.Equal(DateTime.UtcNow.AddDays(FortnoxIntegrationDefaults.TrialPeriodDays).ToString("yyyy-MM-dd"), TrialEnd(page));
    }

    [Fact]
    public async Task Save_WithAStoreOverride_KeepsTheValueForThatStoreOnly()
    {
        // Submits the store scope form for storeId and follows the redirect back to the page; 0
        // selects the all-stores scope.
        async Task<IHtmlDocument> ScopeAsync(IHtmlDocument page, int storeId)
        {
            var scope = ShopHost.Fill(page.QuerySelector<IHtmlFormElement>("form[action$='/StoreScope']")!, ("storeId", storeId.ToString()));
            return await _shop.FollowAsync(await _shop.SubmitAsync(scope));
        }

        // The last store returned is the override target.
        var store = (await _shop.Get<IStoreService>().GetAllStoresAsync()).Last();
        var page = await ScopeAsync(await _shop.OpenAsync(Page), store.Id);
        // UnitCode is sent with its override flag and OurReference without one, so only UnitCode
        // should be stored for this store.
        var form = ShopHost.Fill(SettingsForm(page), ("UnitCode", "kg"), ("UnitCode_OverrideForStore", "true"), ("OurReference", "Not for this store only"));

        page = await _shop.FollowAsync(await _shop.SubmitAsync(form, "save"));

        Assert.Contains(await TextAsync("Admin.Common.DataSaved"), ShopHost.Notifications(page, "Success"));
        form = SettingsForm(page);
        Assert.Equal("kg", form.QuerySelector<IHtmlInputElement>("input[name='UnitCode']")!.Value);
        Assert.True(IsChecked(form, "UnitCode_OverrideForStore"));
        // OurReference came without an override flag, so it is not kept as a store value.
        Assert.False(IsChecked(form, "OurReference_OverrideForStore"));

        // Back in the all-stores scope the unit code is still the default, which shows that kg was
        // written for the chosen store only.
        page = await ScopeAsync(page, 0);
        Assert.Equal(FortnoxIntegrationDefaults.DefaultUnit, SettingsForm(page).QuerySelector<IHtmlInputElement>("input[name='UnitCode']")!.Value);
    }

    [Fact]
    public async Task Connect_CompletesTheCallback_AndRefusesAWrongStateAndShowsAnError()
    {
        await ConnectAsync();

        // A second authorization yields a fresh code; replaying it with a state the plugin did not
        // issue must be refused with the invalid-state text.
        var back = await AuthorizeAsync();
        var code = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(back.Query)["code"];
        var page = await _shop.OpenAsync($"{back.GetLeftPart(UriPartial.Path)}?code={code}&state=another");
        Assert.Contains(await TextAsync("Plugins.MelveVo.FortnoxIntegration.Fields.AuthorizationStateInvalid"), ShopHost.Notifications(page, "Error"));

        // A callback carrying an error instead of a code must show that error code in an error
        // notification.
        page = await _shop.OpenAsync($"{back.GetLeftPart(UriPartial.Path)}?error=access_denied");
        Assert.Contains(ShopHost.Notifications(page, "Error"), notification => notification.Contains("access_denied"));
    }

    [Fact]
    public async Task TestConnection_ShowsTheCompany()
    {
        var page = await ConnectAsync();

        // The testconnection button calls Fortnox again and reports the company in a success
        // notification.
        page = await _shop.FollowAsync(await _shop.SubmitAsync(SettingsForm(page), "testconnection"));

        Assert.Contains(ShopHost.Notifications(page, "Success"), notification => notification.Contains(Company));
    }

    [Fact]
    public async Task Disconnect_RemovesTheConnection()
    {
        var page = await ConnectAsync();

        // After disconnecting, the page falls back to the not-connected text.
        page = await _shop.FollowAsync(await _shop.SubmitAsync(SettingsForm(page), "disconnect"));

        Assert.NotEmpty(ShopHost.Notifications(page, "Success"));
        Assert.Contains(await TextAsync("Plugins.MelveVo.FortnoxIntegration.Configure.NotConnected"), page.Body!.TextContent);
    }

    [Fact]
    public async Task ReloadLists_ReadsTheListsFromFortnoxAgain()
    {
        var page = await ConnectAsync();
        // Saving a unit code Fortnox doesn't have makes the page list a warning: the resource text
        // with lit and Constants.DefaultUnitCode filled into its placeholders.
        page = await _shop.FollowAsync(await _shop.SubmitAsync(ShopHost.Fill(SettingsForm(page), ("UnitCode", "lit")), "save"));
        var missingUnit = string.Format(await TextAsync(Constants.Resources.ConnectionUnitCodeMissingWarning), "lit", Constants.DefaultUnitCode);
        Assert.Contains(missingUnit, page.QuerySelectorAll("li").Select(item => item.TextContent));

        // Creating the unit in Fortnox alone doesn't clear the warning on a fresh page load,
        // because the page keeps the lists it read earlier; only the reloadlists button reads them
        // again.
        _shop.Store.CreateUnit(new FortnoxApi.Unit { Code = "lit", Description = "Liter", CodeEnglish = "l" });
        Assert.Contains(missingUnit, (await _shop.OpenAsync(Page)).QuerySelectorAll("li").Select(item => item.TextContent));
        page = await _shop.FollowAsync(await _shop.SubmitAsync(SettingsForm(page), "reloadlists"));

        Assert.DoesNotContain(missingUnit, page.QuerySelectorAll("li").Select(item => item.TextContent));
    }

    [Fact]
    public async Task RunExport_ExportsThePaidOrder_AndAnswersWithTheRunsSummary()
    {
        var page = await ConnectAsync();
        var order = await _shop.PlaceOrderAsync();
        await _shop.Get<IOrderProcessingService>().MarkOrderAsPaidAsync(order);

        // ManualRunTask answers JSON with success and message, and message becomes the assertion
        // text when success is false.
        var answer = await ShopHost.JsonAsync<System.Text.Json.JsonElement>(await _shop.PostAsync("/Admin/FortnoxIntegrationSettings/ManualRunTask", page));

        Assert.True(answer.GetProperty("success").GetBoolean(), answer.GetProperty("message").GetString());
        // The paid order's sync record must now carry an invoice number.
        Assert.False(string.IsNullOrEmpty((await _shop.RecordAsync(order))?.InvoiceNumber));
    }

    [Fact]
    public async Task RestoreDefaultResources_PutsBackTheDefaultTexts()
    {
        var localization = _shop.Get<ILocalizationService>();
        const string key = "FortnoxIntegration.Reloaded";
        // Overwrites one plugin resource, as an admin would, before the restore.
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [key] = "Changed by the admin" });

        var page = await _shop.OpenAsync(Page);
        await _shop.FollowAsync(await _shop.SubmitAsync(page.QuerySelector<IHtmlFormElement>("form[action$='/RestoreDefaultResources']")!));

        // The restore brings back the InstallLocaleResources value for that key.
        Assert.Equal(InstallLocaleResources.Resources[key], await localization.GetResourceAsync(key));
    }

    [Fact]
    public async Task DebugLog_IsDownloaded_ThenCleared()
    {
        // Writes an entry through the plugin's logger, so the download has known content.
        await _shop.Get<ZENDATRALogger>().LogMessageAsync("debug entry for the download");
        var page = await _shop.OpenAsync(Page);
        var download = page.QuerySelector<IHtmlAnchorElement>("a[href$='/GetLogFile']")!.Href;

        var file = await _shop.Browser.GetAsync(download);
        Assert.Contains("debug entry for the download", await file.Content.ReadAsStringAsync());

        // Opening the clear link empties the log; afterwards the download link answers with a
        // redirect instead of the file.
        await _shop.OpenAsync(page.QuerySelector<IHtmlAnchorElement>("a[href$='/ClearLogFile']")!.Href);
        Assert.Equal(System.Net.HttpStatusCode.Redirect, (await _shop.Browser.GetAsync(download)).StatusCode);
    }

    [Fact]
    public async Task ExtendTrial_ShowsTheLicenceServersRefusal()
    {
        var page = await _shop.OpenAsync(Page);
        var trialEnd = TrialEnd(page);

        // The licence server refuses the extension: the refusal appears as an error notification
        // and the trial end date stays as it was.
        page = await _shop.OpenAsync(page.QuerySelector<IHtmlAnchorElement>("a[href$='/ExtendTrial']")!.Href);

        Assert.Contains(LicenceServerApp.RefusalMessage, ShopHost.Notifications(page, "Error"));
        Assert.Equal(trialEnd, TrialEnd(page));
    }
}
