/*
 * Completes an OAuth authorization for a store scope. It exchanges the returned code for tokens,
 * stores them encrypted as state values, then reads the Fortnox company to confirm which database
 * the tokens belong to. Settings are reloaded after each group of writes, so the connection and
 * the setup checks use the values just stored. The result carries success, an error, the company
 * name, the organization number and the setup check results.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Handles Fortnox authorization and company setup checks.
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    /// <inheritdoc />
    public async Task<(bool, string?, string?, string?, IList<string>)>
        CompleteAuthorizationAsync(int storeScope, Store store, string? code, string? codeVerifier = null)
    {
        var settings = await _stateService.LoadSettingsAsync(storeScope);
        var secret = DecryptSecret(settings.ClientSecret);
        // An empty code verifier is passed as null, and the redirect URI is derived from the
        // store.
        var (tokens, error) = await _fortnoxHttpClient.ExchangeCodeAsync(settings.ClientId?.Trim(), secret, code, GetRedirectUri(store), string.IsNullOrEmpty(codeVerifier) ? null : codeVerifier);
        if (tokens is null)
        {
            await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection, FortnoxLogLevel.Error,
                $"Authorization failed: {error}" + (settings.UseServiceAccount ? " Verify the service account's Client ID and Client Secret are correct." : string.Empty));
            return (false, error, null, null, new List<string>());
        }

        // Kept before SaveCompanyInformationAsync replaces it, so a switch to another company
        // database can be noticed below.
        var expectedDatabaseNumber = settings.DatabaseNumber;
        await _stateService.SetValueAsync(FortnoxStateNames.AccessToken, EncryptSecret(tokens.AccessToken), storeScope);
        
        await _stateService.SetValueAsync(FortnoxStateNames.RefreshToken, EncryptSecret(tokens.RefreshToken), storeScope);
        
        // ExpiresIn is in seconds, and zero or below falls back to the default lifetime; 3600
        // gives an expiry one hour from now.
        await _stateService.SetValueAsync<DateTime?>(FortnoxStateNames.AccessTokenExpiresOnUtc,
        DateTime.UtcNow.AddSeconds(tokens.ExpiresIn > 0 ? tokens.ExpiresIn : FortnoxIntegrationDefaults.DefaultAccessTokenLifetimeSeconds), storeScope);
        await _stateService.SetValueAsync<DateTime?>(FortnoxStateNames.RefreshTokenIssuedOnUtc, DateTime.UtcNow, storeScope);
        // Scopes come from the token response, or from the configured scopes when the response has
        // none.
        await _stateService.SetValueAsync(FortnoxStateNames.GrantedScopes, FortnoxHttpClient.NormalizeScopes(string.IsNullOrWhiteSpace(tokens.Scope) ? settings.Scopes : tokens.Scope), storeScope);
        await _stateService.SetValueAsync(FortnoxStateNames.ConnectionError, string.Empty, storeScope);
        settings.ConnectedOnUtc = DateTime.UtcNow;
        // ConnectedOnUtc is saved as a store override only when the scope is not 0, and the
        // settings cache is cleared once afterwards.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, settingsModel => settingsModel.ConnectedOnUtc, storeScope != 0, storeScope, false);
        await _settingService.ClearCacheAsync();

        settings = await _stateService.LoadSettingsAsync(storeScope);
        var connection = await CreateConnectionAsync(settings, storeScope);
        var (company, vatNumber, accountingMethod, companyError, companyErrorDetail, _) = await ReadCompanyAsync(connection);
        // The tokens stay stored even when this check fails. A missing or non-positive database
        // number counts as an unconfirmed identity.
        if (company?.DatabaseNumber is null || company.DatabaseNumber.Value <= 0)
        {
            companyError ??= "Authorization succeeded, but Fortnox did not return a usable company identity.";
            await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection, FortnoxLogLevel.Error,
                "Fortnox authorization succeeded, but the account identity could not be confirmed: " + companyError, companyErrorDetail);
            return (false, companyError, null, null, new List<string>());
        }

        // A database different from the stored one empties the cached Fortnox reference lists.
        // This includes the first connection, when the stored number is still 0.
        if (expectedDatabaseNumber != company.DatabaseNumber)
        {
            await ClearCacheAsync();
        }

        await SaveCompanyInformationAsync(storeScope, true, company, vatNumber, accountingMethod);
        settings = await _stateService.LoadSettingsAsync(storeScope);
        // The setup checks run with the database number as saved by SaveCompanyInformationAsync.
        connection.DatabaseNumber = settings.DatabaseNumber;
        var checks = await CheckCompanySetupAsync(settings, storeScope, connection);

        await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection, FortnoxLogLevel.Success,
            $"Connected to Fortnox company '{company.CompanyName}' ({company.OrganizationNumber}) on database {company.DatabaseNumber}" +
            $"; token scopes missing: {(string.IsNullOrEmpty(accountingMethod) ? "none" : accountingMethod)}" +
            $"; granted scopes: {settings.GrantedScopes}", companyErrorDetail);

        return (true, null, company.CompanyName, company.OrganizationNumber, checks);
    }
}
