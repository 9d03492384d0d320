/*
 * Checks the plugin's HTTP client for Fortnox directly, with a connection built for store 0 from
 * the plugin's saved settings. StartAsync hands back the shop together with the client and the
 * connection, and each test takes over disposing the shop with its own await using. The token test
 * covers the PKCE code exchange, storing the tokens, and the refresh after the server declines an
 * access token. The error test maps Fortnox error answers onto the response flags.
 */
using FortnoxApi;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The plugin's Fortnox client as the composition helper builds it, with the connection the plugin builds from its settings,
/// against the in-process Fortnox stand-in: tokens and the error answers
/// </summary>
public class FortnoxClientTests
{
    /// <summary>
    /// The caller owns the returned shop and must dispose it.
    /// </summary>
    private static async Task<(ShopHost Shop, FortnoxHttpClient Client, FortnoxConnection Connection)> StartAsync()
    {
        var shop = await ShopHost.StartConnectedAsync(null);
        return (shop, shop.Get<FortnoxHttpClient>(), await ConnectAsync(shop));
    }

    /// <summary>
    /// Reloads the settings for store 0 on each call, so a new connection sees any tokens stored
    /// since the last one.
    /// </summary>
    private static async Task<FortnoxConnection> ConnectAsync(ShopHost shop) =>
        await shop.Service.CreateConnectionAsync(await shop.Get<IFortnoxStateService>().LoadSettingsAsync(0), 0);

    [Fact]
    public async Task Tokens_PkceCodeIsExchanged_AndADeclinedAccessTokenIsRefreshedAndStored()
    {
        var (shop, client, connection) = await StartAsync();
        await using var _ = shop;
        // A new verifier and its challenge: the challenge goes into the authorization and the
        // verifier into the exchange, so the two must match.
        var verifier = FortnoxHttpClient.CreateCodeVerifier();
        var (code, redirectUri) = await shop.AuthorizeAsync(FortnoxHttpClient.ComputeCodeChallenge(verifier));

        var (token, error) = await client.ExchangeCodeAsync(connection.ClientId, connection.ClientSecret, code, redirectUri, verifier);

        Assert.Null(error);
        // Expiry is now plus ExpiresIn seconds; after saving, the connection is rebuilt so it
        // reads the stored tokens back.
        await connection.SaveTokensAsync(token.AccessToken, token.RefreshToken, DateTime.UtcNow.AddSeconds(token.ExpiresIn), token.Scope);
        connection = await ConnectAsync(shop);
        Assert.True((await client.GetCompanyInformationAsync(connection)).IsSuccess);

        // With the access token expired on the server, the next call must refresh and still
        // succeed.
        shop.Fortnox.Services.GetRequiredService<OAuthServer>().ExpireAccessTokens();
        var company = await client.GetCompanyInformationAsync(connection);

        Assert.True(company.IsSuccess, company.Error);
        // The refresh replaces both tokens on the connection in use and stores them, so a freshly
        // loaded connection carries the same pair.
        Assert.NotEqual(token.AccessToken, connection.AccessToken);
        Assert.NotEqual(token.RefreshToken, connection.RefreshToken);
        var stored = await ConnectAsync(shop);
        Assert.Equal((connection.AccessToken, connection.RefreshToken), (stored.AccessToken, stored.RefreshToken));
    }

    [Fact]
    public async Task ErrorAnswers_AreParsedIntoTheResponseFlags()
    {
        var (shop, client, connection) = await StartAsync();
        await using var _ = shop;

        var missing = await client.GetInvoiceAsync(connection, "999999");
        var unknownCustomer = await client.CreateInvoiceAsync(connection, new FortnoxInvoice
        {
            CustomerNumber = "NO-SUCH", InvoiceRows = [new() { Description = "Mugg", DeliveredQuantity = "1", Price = 10m }]
        });
        var customer = await client.CreateCustomerAsync(connection, new FortnoxCustomer { Name = "Kund AB" });
        var badVat = await client.CreateInvoiceAsync(connection, new FortnoxInvoice
        {
            CustomerNumber = customer.Data.CustomerNumber, InvoiceRows = [new() { Description = "Mugg", DeliveredQuantity = "1", Price = 10m, VAT = 30 }]
        });

        // The flags differ per error: a missing document is a 404 not-found; an unknown customer
        // is a 400 that is both not-found and a validation error; an invalid VAT rate is a 400
        // validation error only.
        Assert.Equal((404, true, false, Codes.DocumentNotFound), (missing.StatusCode, missing.IsNotFound, missing.IsValidationError, missing.ErrorCode));
        Assert.Contains("999999", missing.Error);
        Assert.Equal((400, true, true, Codes.CustomerNotFound), (unknownCustomer.StatusCode, unknownCustomer.IsNotFound, unknownCustomer.IsValidationError, unknownCustomer.ErrorCode));
        Assert.Equal((400, false, true, Codes.InvalidVat), (badVat.StatusCode, badVat.IsNotFound, badVat.IsValidationError, badVat.ErrorCode));
        // No answer succeeds, the missing document is not flagged as an authorization error, and
        // the VAT error is not flagged uncertain.
        Assert.All(new[] { missing.IsSuccess, unknownCustomer.IsSuccess, badVat.IsSuccess, missing.IsAuthorizationError, badVat.IsUncertain }, Assert.False);
    }
}
