/*
 * Holds one store's Fortnox client credentials, tokens and database number, plus delegates through
 * which callers save refreshed tokens, reload them and record connection errors.
 */
namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public class FortnoxConnection
{
    public int StoreId { get; set; }
    public int TokenStoreId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string Scopes { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public DateTime? AccessTokenExpiresOnUtc { get; set; }
    public int DatabaseNumber { get; set; }

    public Func<string, string, DateTime, string, Task> SaveTokensAsync { get; set; }

    public Func<Task<(string accessToken, string refreshToken, DateTime? expiresOnUtc)>> ReloadTokensAsync { get; set; }

    public Func<string, Task> MarkConnectionErrorAsync { get; set; }

    public bool HasCredentials => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
    public bool CanAuthorize => HasCredentials && !string.IsNullOrWhiteSpace(RefreshToken);
    /// <summary>
    /// Trims the client id, so TokenStoreId 2 with ClientId " abc " gives "2:abc".
    /// </summary>
    public string TokenKey => $"{TokenStoreId}:{ClientId?.Trim()}";
    /// <summary>
    /// Connections sharing a known database share one rate key. DatabaseNumber 0 falls back to the
    /// token store, e.g. "connection:2".
    /// </summary>
    public string RateKey => DatabaseNumber > 0 ? $"database:{DatabaseNumber}" : $"connection:{TokenStoreId}";
}
