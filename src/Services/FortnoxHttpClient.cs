/*
 * Sends authenticated, throttled and retried requests to the Fortnox REST API and supplies the
 * OAuth, date and scope helpers its callers need. Each API call goes through SendAsync or
 * DownloadAsync, which take a usable access token from EnsureAccessTokenAsync, wait in
 * WaitForSlotAsync for the rate key's next timeslot, send, classify the outcome with ApplyError or
 * ReadData, and then repeat or return a FortnoxResponse. Three static dictionaries, keyed by rate
 * key or token key, are shared by every instance in the process: timeslots, refresh locks, and
 * tokens that could not be persisted. Token renewal reloads the persisted tokens under the per-key
 * lock before it spends the refresh token, so parallel callers in this process renew only once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Nop.Core.Domain.Logging;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Formatting = Newtonsoft.Json.Formatting;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Instances hold only the injected services and a cached debug flag, while throttling and token
/// state live in static fields, so two instances with the same rate key or token key share one
/// queue and one refresh lock.
/// </summary>
public class FortnoxHttpClient
{
    /// <summary>
    /// These settings serve both directions. Null properties are left out of request bodies, dates
    /// stay as strings instead of becoming DateTime, and floating point numbers are read as
    /// decimal. The three lenient converters are registered for writing and reading alike.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ContractResolver = new DefaultContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal,
        Converters =
        {
            new FortnoxLenientIntConverter(),
            new FortnoxLenientDecimalConverter(),
            new FortnoxLenientBoolConverter()
        }
    };

    /// <summary>
    /// One serializer built from SerializerSettings, so JToken.FromObject and ToObject conversions
    /// in SerializeEnvelope, ParseError and ReadData follow the same rules as JsonConvert calls.
    /// </summary>
    private static readonly JsonSerializer _jsonSerializer = JsonSerializer.Create(SerializerSettings);

    /// <summary>
    /// Next free request timeslot per rate key (throttle)
    /// </summary>
    private static readonly ConcurrentDictionary<string, RateSlot> Slots = new();

    /// <summary>
    /// Access token lock per token key (refresh)
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TokenLocks = new();

    /// <summary>
    /// Fallback for token persistence outage:
    /// newest tokens (+ the old refresh token) per token key
    /// </summary>
    private static readonly ConcurrentDictionary<string, MemoryToken> MemoryTokens = new();

    protected readonly ZENDATRALogger _zendatraLogger;

    protected readonly HttpClient _httpClient;

    protected readonly ILogger _logger;

    protected readonly ISettingService _settingService;

    /// <summary>
    /// Null until the first check, then cached for the lifetime of this instance, so a later change
    /// of the showDebugInfo setting is seen only by new instances.
    /// </summary>
    private bool? _debugEnabled;

    /// <summary>
    /// The constructor changes the injected HttpClient itself: it removes the client-wide timeout
    /// and adds the User-Agent to its default headers. HttpClient accepts a new Timeout only before
    /// it has sent its first request, so the client passed in must still be unused.
    /// </summary>
    public FortnoxHttpClient(
        ZENDATRALogger zendatraLogger,
        HttpClient httpClient,
        ILogger logger,
        ISettingService settingService)
    {
        // Individual request timeouts are implemented using CancellationTokenSource.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;

        // The required User-Agent header
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(FortnoxIntegrationDefaults.UserAgent);

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _logger = logger;
        _settingService = settingService;
    }

    protected async Task<bool> IsDebugEnabledAsync()
    {
        // The settings are loaded at most once per instance, because the ??= assignment stores the
        // first answer and skips the load on later calls.
        return _debugEnabled ??= (await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>()).showDebugInfo;
    }

    protected async Task LogMessageAsync(string message)
    {
        // Plain messages reach the ZENDATRALogger only when debug info is switched on; with it
        // off, they are dropped.
        if (await IsDebugEnabledAsync())
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Throttle: every request waits for its own timeslot,
    /// so that concurrent requests from a worker and an admin user are queued up
    /// and don't generate HTTP 429 errors.
    /// </summary>
    protected static async Task WaitForSlotAsync(string rateKey)
    {
        // Each rate key gets one RateSlot on first use, and all later callers with that key share
        // it.
        var slot = Slots.GetOrAdd(rateKey, _ => new());
        var wait = TimeSpan.Zero;
        lock (slot.Lock)
        {
            var now = DateTime.UtcNow;
            // If the previous reservation is already in the past, the slot starts now and the
            // caller does not wait, so idle time never builds up credit for bursts.
            var slotStart = slot.Next > now ? slot.Next : now;
            slot.Next = slotStart.Add(FortnoxIntegrationDefaults.MinRequestInterval);

            // Time to wait for the slot
            wait = slotStart - now;
        }

        // The delay runs outside the lock, so other callers can reserve their slots while this one
        // waits.
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait);
    }

    /// <summary>
    /// HTTP 429: delay the next requests by at least <paramref name="delay"/>.
    /// </summary>
    protected static void DelaySlots(string rateKey, TimeSpan delay)
    {
        // Only pushes Next forward, never back. A 429 delay of 10 s, with the next slot already 30
        // s away, leaves the later time in place.
        var slot = Slots.GetOrAdd(rateKey, _ => new());
        lock (slot.Lock)
        {
            var until = DateTime.UtcNow.Add(delay);
            if (until > slot.Next)
                slot.Next = until;
        }
    }

    /// <summary>
    /// Retry delay from an HTTP 429 response (Retry-After header)
    /// or an exponential backoff.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage? response, int attempt)
    {
        // A Retry-After header is tried first, in either form (a number of seconds or an absolute
        // date). Zero, negative or past values fall through to the backoff.
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            return delta;

        if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;

        // Exponential backoff by attempt number: attempt 1 waits 1 s, attempt 2 waits 2 s, attempt
        // 3 waits 4 s. A null response, as after a timeout or a network error, always lands here.
        return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    /// <summary>
    /// Builds a query string (started with '?') from non-empty query parameters.
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>>? query)
    {
        // Parameters with a null or empty value are dropped. Only values are escaped, and keys go
        // in as they are. For example, a=("x y") and b=("") give "?a=x%20y".
        var parameters = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value)).Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value)).ToList();
        // If nothing remains, or the input is null, the result is an empty string rather than a
        // lone "?".
        return parameters is { } && parameters.Any() ? "?" + string.Join('&', parameters) : string.Empty;
    }

    protected static AuthenticationHeaderValue GetBasicAuthorization(string clientId, string clientSecret)
    {
        // Both parts are trimmed before joining. A null part becomes empty through string
        // concatenation, so ("id", null) encodes "id:".
        var credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(clientId?.Trim() + ":" + clientSecret?.Trim()));
        return new AuthenticationHeaderValue("Basic", credentials);
    }

    protected static SemaphoreSlim GetTokenLock(string tokenKey)
    {
        // One SemaphoreSlim with a single slot per token key, created on first use and never
        // removed, so token renewals for the same key run one at a time in this process.
        return TokenLocks.GetOrAdd(tokenKey, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// True if the access token is valid and will not expire within the renewal margin.
    /// </summary>
    protected static bool IsUsable(string accessToken, DateTime? expiresOnUtc)
    {
        // A token counts as usable only while its expiry is later than now plus the renewal
        // margin. It is renewed before it actually expires, and a missing expiry always counts as
        // not usable.
        return !string.IsNullOrWhiteSpace(accessToken) && expiresOnUtc is { } expiresOn && expiresOn > DateTime.UtcNow.Add(FortnoxIntegrationDefaults.AccessTokenRenewalMargin);
    }

    /// <summary>
    /// Request and response are logged (truncated).
    /// </summary>
    protected async Task LogRequestAsync<TResult>(FortnoxResponse<TResult> result, int attempt, FortnoxConnection connection)
    {
        // Request logging costs nothing when debug info is off, because the message is not even
        // built.
        if (!await IsDebugEnabledAsync())
            return;

        // The connection may be null here, and the access token is shown masked. Request and
        // response bodies are each cut to 20,000 characters by Truncate.
        await _zendatraLogger.LogMessageAsync(
            $"#{attempt} {result.Method} {result.Url} [{result.StatusCode}] {result.DurationMs} ms, St: {connection?.StoreId}/K: {connection?.DatabaseNumber}-{Mask(connection?.AccessToken)}{Environment.NewLine}" +
            Truncate(result.RequestBody, 20000) + Environment.NewLine +
            Truncate(result.Body, 20000) +
            (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error: " + result.Error));
    }

    /// <summary>
    /// Fills in the result.Error and sets the error type.
    /// Returns true if the request must be repeated,
    /// false if the error is permanent.
    /// </summary>
    protected static bool ApplyError<TResult>(FortnoxResponse<TResult> result, HttpStatusCode statusCode, bool isGet)
    {
        (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);

        // Authorization error code from the response body
        if (result.ErrorCode > 0 && FortnoxIntegrationDefaults.AuthorizationErrorCodes.Contains(result.ErrorCode))
        {
            // An authorization error code in the body takes precedence over the HTTP status, so a
            // 400 that carries such a code becomes an authorization error and not a validation
            // error.
            result.IsAuthorizationError = true;
            result.Error += FortnoxIntegrationDefaults.AuthorizationScopeHint;
            return false;
        }

        // The switch runs on the statusCode argument, not on result.StatusCode. DownloadAsync
        // passes a cast of result.StatusCode, and SendAsync passes the response status or
        // Unauthorized.
        switch (statusCode)
        {
            // A 400 is a validation error that is never repeated. Known error codes additionally
            // mark it as not found, so callers can treat a missing record the same as an HTTP 404.
            case HttpStatusCode.BadRequest:

                result.IsValidationError = true;
                if (result.ErrorCode > 0 && FortnoxIntegrationDefaults.NotFoundErrorCodes.Contains(result.ErrorCode))
                    result.IsNotFound = true;
                return false;

            // A 401 that reaches this point has already been repeated once with a renewed token by
            // SendAsync or DownloadAsync, so the user is told to authorize again.
            case HttpStatusCode.Unauthorized:

                result.IsAuthorizationError = true;
                result.Error += FortnoxIntegrationDefaults.ReauthorizeHint;
                return false;

            case HttpStatusCode.Forbidden:

                result.IsAuthorizationError = true;
                result.Error += FortnoxIntegrationDefaults.AuthorizationScopeHint;
                return false;

            case HttpStatusCode.NotFound:

                result.IsNotFound = true;
                return false;

            // Returning true only asks for a repeat. The caller works out the wait with
            // GetRetryDelay and pushes the shared slot back with DelaySlots.
            case HttpStatusCode.TooManyRequests:

                // Repeated after the delay
                return true;

            default:

                // Every 5xx status is repeated only for GET requests. For other methods, the
                // result is flagged as uncertain and handed back to the caller.
                if (result.StatusCode >= 500)
                {
                    // A PUT/POST with no response: it may have succeeded on the server
                    // so we must not resend it blindly in order to not create duplicates.
                    if (!isGet)
                        result.IsUncertain = true;
                    return isGet;
                }

                // Any other non-success status, for example 409 or 422, is reported as a
                // validation error and not repeated.
                result.IsValidationError = true;
                return false;
        }
    }

    /// <summary>
    /// POST to the token endpoint.
    /// Token request bypasses the throttle and attempt log — it is not a standard API request.
    /// </summary>
    protected virtual async Task<(FortnoxTokenResponse Token, string Error, string Code)> RequestTokenAsync(string clientId, string clientSecret, IList<KeyValuePair<string, string>> form)
    {
        // The form fields are sent URL-encoded, and the client credentials go in a Basic header
        // rather than in the form.
        using var request = new HttpRequestMessage(HttpMethod.Post, FortnoxIntegrationDefaults.TokenUrl)
        {
            Content = new FormUrlEncodedContent(form)
        };
        request.Headers.Authorization = GetBasicAuthorization(clientId, clientSecret);
        request.Headers.Accept.Add(new("application/json"));

        // The token call has its own timeout. The HttpClient timeout is infinite, and without this
        // source the call could wait indefinitely.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(FortnoxIntegrationDefaults.TokenTimeoutSeconds));

        // The grant type is read back from the form only for the log lines; a form without one
        // logs an empty grant type.
        var grantType = form.FirstOrDefault(field => field.Key == "grant_type").Value;
        try
        {
            // The send is not throttled by WaitForSlotAsync, so a renewal inside
            // EnsureAccessTokenAsync does not take a timeslot from API requests.
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);

            // The OAuth error code, for example invalid_grant, is returned separately from the
            // message, because EnsureAccessTokenAsync chooses its reaction by that code.
            if (!response.IsSuccessStatusCode)
            {
                string? code = null;
                string message;
                try
                {
                    // The body is first read as an OAuth error object. If it has no error field,
                    // or is not JSON at all, ParseError builds the message from the status and the
                    // raw body.
                    var error = JsonConvert.DeserializeObject<FortnoxTokenError>(body, SerializerSettings);
                    code = error?.Error;
                    message = !string.IsNullOrWhiteSpace(error?.Error)
                        ? $"{(int)response.StatusCode} {error.Error}: {error.ErrorDescription}".TrimEnd()
                        : ParseError((int)response.StatusCode, body).Error;
                }
                catch
                {
                    message = ParseError((int)response.StatusCode, body).Error;
                }

                await LogMessageAsync($"{grantType} {FortnoxIntegrationDefaults.TokenUrl} clientId={clientId}{Environment.NewLine}=> {message}");
                return (null, message, code);
            }

            // A success status with a missing or empty access token is treated as a failure, and
            // no token is returned.
            var token = JsonConvert.DeserializeObject<FortnoxTokenResponse>(body, SerializerSettings);
            if (string.IsNullOrEmpty(token?.AccessToken))
                return (null, "Fortnox token response error: access token missing or invalid", null);

            await LogMessageAsync(
                $"{grantType} {FortnoxIntegrationDefaults.TokenUrl} clientId={clientId} => " +
                $"access_token={Mask(token.AccessToken)} expires_in={token.ExpiresIn} refresh_token={Mask(token.RefreshToken)} scope={token.Scope}");
            // On success the error and code are both null; callers test the token for null to tell
            // the cases apart.
            return (token, null, null);
        }
        catch (OperationCanceledException)
        {
            // This also catches cancellation, which this method only gets from its own timeout
            // source, because no caller token is passed in.
            return (null, $"Fortnox token endpoint didn't respond {FortnoxIntegrationDefaults.TokenTimeoutSeconds} seconds, try again later", null);
        }
        catch (HttpRequestException ex)
        {
            // Network and JSON errors become messages. Any other exception type is not caught here
            // and reaches the caller.
            return (null, "Fortnox token request failed: " + ex.Message, null);
        }
        catch (JsonException ex)
        {
            return (null, "Fortnox token response error: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Saves tokens back to the caller's plugin settings, up to two attempts. If both attempts fail,
    /// keeps the new tokens (not the old ones) in memory, the next request will use them
    /// so we don't have to ask the user to authorize again.
    /// </summary>
    protected virtual async Task SaveTokensAsync(FortnoxConnection connection, MemoryToken token)
    {
        // Without a save delegate, nothing is persisted, and the tokens are not put into memory
        // either.
        if (connection.SaveTokensAsync is null)
            return;

        // Two attempts in a row, with no delay between them; the first success ends the loop.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await connection.SaveTokensAsync(token.AccessToken, token.RefreshToken, token.ExpiresOnUtc, token.Scope);
                // After a successful save, a memory copy left from an earlier failure is no longer
                // needed, and removing it keeps EnsureAccessTokenAsync from applying it again.
                MemoryTokens.TryRemove(connection.TokenKey, out _);
                break;
            }
            catch (Exception ex)
            {
                // The first failure is silent; only the second keeps the tokens in memory and
                // writes an error log, and no exception reaches the caller.
                if (attempt == 2)
                {
                    // The indexer replaces any older memory token for this key, so only the newest
                    // renewal is kept.
                    MemoryTokens[connection.TokenKey] = token;
                    await _logger.ErrorAsync(
                        $"Fortnox {connection.TokenStoreId}: storing tokens failed, the new tokens will only be kept"
                        + " in memory and reauthorization may be required after a restart", ex);
                }
            }
        }
    }

    /// <summary>
    /// Ensures the connection has a valid access token.
    /// Reloads the persisted tokens first, since another process may have
    /// already renewed them, and requests a new access token with the refresh token if needed.
    /// </summary>
    /// <param name="declinedAccessToken">
    /// The access token that was declined by the Fortnox API (HTTP 401).
    /// If the declined token is still the current one, a new token is requested.
    /// </param>
    public virtual async Task<(string AccessToken, string? Error)> EnsureAccessTokenAsync(FortnoxConnection connection, string? declinedAccessToken = null)
    {
        // The fast path takes no lock: without a declined token, a usable token on the connection
        // is returned at once.
        if (connection is null || !connection.HasCredentials)
            return (null, "Fortnox credentials are not configured");

        // Once a declined token is passed, this shortcut is skipped, and the call always goes
        // through the lock and the reload.
        if (declinedAccessToken is null && IsUsable(connection.AccessToken, connection.AccessTokenExpiresOnUtc))
            return (connection.AccessToken, null);

        var tokenLock = GetTokenLock(connection.TokenKey);
        // Callers for the same token key queue here. The second caller usually finds the token
        // renewed by the first and returns without a new refresh.
        await tokenLock.WaitAsync();
        try
        {
            // Reload persisted tokens that may have been stored by a concurrently
            // operating worker process (or by another plugin instance).
            if (connection.ReloadTokensAsync is not null)
            {
                // Blank values from the store do not overwrite what the connection already holds.
                // The expiry is taken only together with a non-blank access token.
                var (accessToken, refreshToken, expiresOn) = await connection.ReloadTokensAsync();
                if (!string.IsNullOrWhiteSpace(refreshToken))
                    connection.RefreshToken = refreshToken;
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    connection.AccessToken = accessToken;
                    connection.AccessTokenExpiresOnUtc = expiresOn;
                }
            }

            // Use the tokens from the memory if the refresh succeeded but storing them in the database failed
            if (MemoryTokens.TryGetValue(connection.TokenKey, out var memoryToken)
                && (string.Equals(memoryToken.PreviousRefreshToken, connection.RefreshToken) || string.IsNullOrWhiteSpace(connection.RefreshToken)))
            {
                // Memory tokens win when the stored refresh token is still the one that was spent
                // on them, or when no refresh token is stored at all. Their own refresh token is
                // the only valid one in that case, so it is used here, and saving it is tried
                // again.
                connection.AccessToken = memoryToken.AccessToken;
                connection.RefreshToken = memoryToken.RefreshToken;
                connection.AccessTokenExpiresOnUtc = memoryToken.ExpiresOnUtc;

                await SaveTokensAsync(connection, memoryToken);
            }

            // Another process may have already refreshed the token while we were waiting
            // for the lock: an already renewed token was not the declined one.
            if (IsUsable(connection.AccessToken, connection.AccessTokenExpiresOnUtc) && !string.Equals(connection.AccessToken, declinedAccessToken))
                return (connection.AccessToken, null);

            // With no refresh token, no renewal is possible, so the user must run the browser
            // authorization first.
            if (string.IsNullOrWhiteSpace(connection.RefreshToken))
                return (null, "Fortnox is not authorized: open plugin settings and run \"Authorize the integration\" first");

            // The refresh token about to be spent is kept, so it can be carried forward if the
            // response has none and recorded in the MemoryToken as its predecessor.
            var previousRefreshToken = connection.RefreshToken;
            var (token, error, code) = await RequestTokenAsync(connection.ClientId, connection.ClientSecret, new List<KeyValuePair<string, string>>
            {
                new("grant_type", "refresh_token"),
                new("refresh_token", previousRefreshToken.Trim())
            });

            // A failed renewal returns one of three messages, chosen by the OAuth error code:
            // invalid_grant, invalid_client, or anything else, including timeouts and network
            // errors.
            if (token is null)
            {
                // Refresh token used up: reauthorization via browser is required
                if (string.Equals(code, "invalid_grant", StringComparison.InvariantCultureIgnoreCase))
                {
                    var message = $"Fortnox authorization has expired (invalid_grant), do a new authorization (refresh token valid {FortnoxIntegrationDefaults.RefreshTokenLifetimeDays} days), {error}";
                    // The error is also recorded on the connection when a delegate exists. A
                    // failure while recording it is logged and does not replace the message
                    // returned.
                    if (connection.MarkConnectionErrorAsync is not null)
                    {
                        try
                        {
                            await connection.MarkConnectionErrorAsync(error);
                        }
                        catch (Exception markException)
                        {
                            await _logger.ErrorAsync("Marking the connection error failed", markException);
                        }
                    }
                    return (null, message);
                }

                // The comparison ignores case, so "INVALID_CLIENT" is treated the same as
                // "invalid_client".
                if (string.Equals(code, "invalid_client", StringComparison.InvariantCultureIgnoreCase))
                    return (null, "Fortnox application credentials have been revoked (invalid_client), check the credentials in plugin settings and application at developer.fortnox.se, " + error);

                return (null, "Connection to Fortnox failed when renewing the access token: " + error + ", try again later");
            }

            // A missing or zero expires_in falls back to the default lifetime. With expires_in
            // 3600, a renewal at 10:00 UTC expires at 11:00 and stops being usable once now plus
            // the renewal margin passes 11:00.
            var expiresIn = token.ExpiresIn > 0 ? token.ExpiresIn : FortnoxIntegrationDefaults.DefaultAccessTokenLifetimeSeconds;
            // The token is built as a MemoryToken even on the normal path, so the same object can
            // be kept in memory if SaveTokensAsync fails.
            var memory = new MemoryToken
            {
                AccessToken = token.AccessToken,
                RefreshToken = string.IsNullOrWhiteSpace(token.RefreshToken) ? previousRefreshToken : token.RefreshToken,
                PreviousRefreshToken = previousRefreshToken,
                ExpiresOnUtc = DateTime.UtcNow.AddSeconds(expiresIn),
                Scope = token.Scope
            };

            // The connection is updated before the save, so this request goes on with the new
            // token whether or not persisting succeeds.
            connection.AccessToken = memory.AccessToken;
            connection.RefreshToken = memory.RefreshToken;
            connection.AccessTokenExpiresOnUtc = memory.ExpiresOnUtc;

            await SaveTokensAsync(connection, memory);

            return (connection.AccessToken, null);
        }
        finally
        {
            // Released in finally, so an exception from a delegate or from the token request
            // cannot leave the key locked for later callers.
            tokenLock.Release();
        }
    }

    /// <summary>
    /// Hides all but the last four characters of the token.
    /// </summary>
    public static string Mask(string? secret)
    {
        // Null and empty give an empty string, and any value of 12 characters or fewer gives just
        // "****", so short values show nothing of themselves.
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        // For a 20-character token, the result is "****" followed by its last four characters,
        // taken after trimming.
        return secret.Length <= 12
            ? "****"
            : "****" + secret.Trim()[^4..];
    }

    /// <summary>
    /// Create a JSON request body: { "Customer": { ... } }
    /// If rootName is empty, create a flat object
    /// </summary>
    public static string SerializeEnvelope(string rootName, object? body)
    {
        // A null body becomes an empty object, so bodyless PUTs still send valid JSON: for root
        // "Invoice" the text is {"Invoice":{}}.
        var content = body is null ? new JObject() : JToken.FromObject(body, _jsonSerializer);
        // The output is compact, with no indentation, and null properties are left out through the
        // shared serializer settings.
        return string.IsNullOrEmpty(rootName) ? content.ToString(Formatting.None) : new JObject { [rootName] = content }.ToString(Formatting.None);
    }

    /// <summary>
    /// Fortnox response body { "ErrorInformation": { "error": 1, "message": "...", "code": 2000255 } }
    /// Returns the message and the error code
    /// </summary>
    public static (string Error, int Code) ParseError(int statusCode, string? body)
    {
        // Status 0 or below means no HTTP answer was received, so the prefix names unreachability
        // instead of a status.
        var error = statusCode > 0 ? $"HTTP {statusCode}" : "Fortnox not reachable";

        // A blank body gives only the prefix and error code 0, for example "HTTP 503".
        if (string.IsNullOrWhiteSpace(body))
            return (error, 0);

        try
        {
            // Three JSON shapes are tried in order: an ErrorInformation object, a string
            // "messages" field, and a plain "message" field. Property names are matched without
            // regard to case.
            if (JToken.Parse(body) is JObject document)
            {
                var information = document.GetValue("ErrorInformation", StringComparison.OrdinalIgnoreCase);
                if (information is JObject)
                {
                    // Status 400 with ErrorInformation message "Bad" and code 123 gives "HTTP 400:
                    // Bad [123]" and code 123. A code of 0 or a missing one adds no brackets.
                    var info = information.ToObject<FortnoxErrorInformation>(_jsonSerializer);
                    var code = info?.Code ?? 0;
                    if (!string.IsNullOrWhiteSpace(info?.Message))
                        return (error + ": " + info.Message.Trim() + (code > 0 ? $" [{code}]" : string.Empty), code);
                }

                // "messages" as a string, with the optional "errors" details
                var messages = document.GetValue("messages", StringComparison.OrdinalIgnoreCase);
                // A "messages" field is used only when it is a string. The "errors" details are
                // appended as their JSON text, and a missing part leaves just the trimmed message.
                if (messages is not null && messages.Type == JTokenType.String)
                {
                    var details = document.GetValue("errors", StringComparison.OrdinalIgnoreCase)?.ToString();
                    return ((error + ": " + messages + " " + details).TrimEnd(), 0);
                }

                // { "error": 404, "message": "..." }
                var message = document.GetValue("message", StringComparison.OrdinalIgnoreCase)?.ToString();
                // A JSON body that matches none of the three shapes, or a body that is not JSON,
                // goes on to the raw-body fallback below.
                if (!string.IsNullOrWhiteSpace(message))
                    return (error + ": " + message, 0);
            }
        }
        catch
        {
            // body is not a valid json document, include the raw body in the error as is
        }

        // The raw body is cut to 500 characters and always comes with code 0, so a long HTML error
        // page does not flood the message.
        return (error + ": " + (body.Length > 500 ? body[..500] : body), 0);
    }

    /// <summary>
    /// https://www.fortnox.se/developer/guides-and-good-to-know/authorization-code-flow
    /// </summary>
    public static string CreateState()
    {
        // 32 random bytes from the cryptographic generator become a 43-character base64url string,
        // which the callback can compare against.
        return ToBase64Url(RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>
    /// PKCE (RFC 7636): protection against authorization code interception attacks
    /// </summary>
    public static string CreateCodeVerifier()
    {
        // The same form as the state, 43 base64url characters; it stays on the server until
        // ExchangeCodeAsync sends it with the code.
        return ToBase64Url(RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>
    /// S256 code challenge from the code verifier
    /// </summary>
    public static string ComputeCodeChallenge(string codeVerifier)
    {
        // The verifier is hashed as ASCII; base64url characters are all ASCII, so nothing is lost.
        // A null verifier hashes the empty string.
        return ToBase64Url(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(codeVerifier ?? string.Empty)));
    }

    public static string ToBase64Url(byte[] bytes)
    {
        // Standard base64 turned into the URL-safe form without padding: the trailing '=' is
        // removed and '+' and '/' become '-' and '_'. For 32 bytes, 44 characters become 43.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// The authorization page URL where the user logs into Fortnox and approves the access.
    /// </summary>
    public static string BuildAuthorizationUrl(string clientId, string redirectUri, string scopes, string state, bool serviceAccount, string codeChallenge)
    {
        // The scopes are normalized first, and BuildQuery escapes every value. A null or empty
        // parameter, such as an empty state, is left out of the URL entirely.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("client_id", clientId?.Trim()!),
            new("redirect_uri", redirectUri),
            new("scope", NormalizeScopes(scopes)),
            new("state", state),
            new("access_type", "offline"),
            new("response_type", "code")
        };

        // Only when asked for is the account type requested as a service account; otherwise the
        // parameter is absent.
        if (serviceAccount)
            parameters.Add(new("account_type", "service"));

        // PKCE (S256): the connection is also verified by a code verifier
        // in addition to the state parameter.
        if (!string.IsNullOrEmpty(codeChallenge))
        {
            parameters.Add(new("code_challenge", codeChallenge));
            parameters.Add(new("code_challenge_method", "S256"));
        }

        // The query always starts with '?', because the list is never empty: at least access_type
        // and response_type have fixed values.
        return FortnoxIntegrationDefaults.AuthorizeUrl + BuildQuery(parameters);
    }

    /// <summary>
    /// Scopes to a canonical representation: space separated, lower case, distinct;
    /// ' ', ',', ';', tabs and line breaks are accepted separators.
    /// </summary>
    public static string NormalizeScopes(string? scopes)
    {
        // Split on the listed separators, lower-cased and deduplicated in order of first
        // appearance, so "Invoice, customer;invoice" becomes "invoice customer". Null becomes an
        // empty string.
        return string.Join(' ', (scopes ?? string.Empty).Split(new[] { ' ', ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(scope => scope.Trim().ToLowerInvariant()).Distinct());
    }

    public static bool HasScope(string? scopes, string scope)
    {
        // The requested scope is trimmed and lower-cased before the exact match, so
        // HasScope("invoice customer", " Customer ") is true.
        return NormalizeScopes(scopes).Split(' ').Contains(scope?.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Date in the Fortnox date format.
    /// </summary>
    public static string FormatDate(DateTime date)
    {
        // Only the date part of the value is formatted, with the configured pattern and invariant
        // culture, and no time zone conversion is done.
        return date.ToString(FortnoxIntegrationDefaults.DateFormat, CultureInfo.InvariantCulture);
    }

    public static string FormatLastModified(DateTime utcDate)
    {
        // The value is treated as UTC whatever its Kind, then shown in Swedish local time, because
        // the API compares timestamps in local time.
        var sweden = GetSwedishTimeZone();
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), sweden);
        return local.ToString(FortnoxIntegrationDefaults.TimestampFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Date in the Fortnox date format (other invariant formats give the date part only).
    /// </summary>
    public static DateTime? ParseDate(string? value)
    {
        // Blank input gives null and not an exception, so absent API fields need no special
        // handling.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // The exact Fortnox format is tried on the trimmed value; the time of day in that case
        // comes from the pattern itself.
        if (DateTime.TryParseExact(value.Trim(), FortnoxIntegrationDefaults.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return date;

        // Any other invariant-culture form is accepted as a fallback, and its time of day is
        // dropped by the .Date below.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return null;

        return date.Date;
    }

    /// <summary>
    /// Fortnox date → database DateTime UTC.
    /// </summary>
    public static DateTime? SwedishDateToUtc(string? value)
    {
        // Parse failures and blank input give null here as well.
        var date = ParseDate(value);
        if (!date.HasValue)
            return null;

        try
        {
            // Midnight Swedish time becomes 23:00 UTC of the previous day in winter and 22:00 in
            // summer.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date.Value, DateTimeKind.Unspecified), GetSwedishTimeZone());
        }
        catch
        {
            // If the conversion throws, the date is kept unchanged and only labeled as UTC.
            return DateTime.SpecifyKind(date.Value, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// The same Swedish time zone on the both Windows and Linux
    /// </summary>
    public static TimeZoneInfo GetSwedishTimeZone()
    {
        try
        {
            // The time zone is looked up anew on each call and never cached. The "Sweden" id is
            // tried first, then the configured id.
            return TimeZoneInfo.FindSystemTimeZoneById("Sweden");
        }
        catch
        {
            try
            {
                // If neither id is known to the system, UTC is used, so Swedish dates then equal
                // UTC dates.
                return TimeZoneInfo.FindSystemTimeZoneById(FortnoxIntegrationDefaults.TimeZoneId);
            }
            catch
            {
                // The system time zone data may be missing, fall back to UTC.
                return TimeZoneInfo.Utc;
            }
        }
    }

    /// <summary>
    /// Current Swedish date (Europe/Stockholm)
    /// </summary>
    public static DateTime GetSwedishToday()
    {
        // Only the date part is returned. Shortly after midnight Swedish time it is already the
        // next day, while the UTC date is still the previous one.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GetSwedishTimeZone()).Date;
    }

    /// <summary>
    /// UTC date and time to the Swedish date.
    /// </summary>
    public static DateTime ToSwedishDate(DateTime utcDate)
    {
        // The input is labeled UTC whatever its Kind, so a local DateTime passed here is read as
        // if it were UTC.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), GetSwedishTimeZone()).Date;
    }

    public static string Truncate(string? text, int maxLength)
    {
        // Null and short strings come back unchanged. A 25,000-character text with limit 20,000
        // gives its first 20,000 characters plus "… [25000 chars]".
        return string.IsNullOrEmpty(text) || text.Length <= maxLength ? text : text[..maxLength] + "… [" + text.Length + " chars]";
    }

    /// <summary>
    /// Exchanges the authorization code for tokens (authorization code grant flow).
    /// </summary>
    public virtual async Task<(FortnoxTokenResponse? Token, string Error)> ExchangeCodeAsync(string clientId, string clientSecret, string code, string redirectUri, string? codeVerifier)
    {
        // Missing client credentials are reported before any call to the token endpoint.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return (null, "Fortnox client ID and secret are missing");

        // The redirect URI must be the same one used in BuildAuthorizationUrl, because the token
        // endpoint compares the two.
        var form = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"),
            new("code", code),
            new("redirect_uri", redirectUri)
        };

        // PKCE binding
        if (!string.IsNullOrEmpty(codeVerifier))
            form.Add(new("code_verifier", codeVerifier));

        // The OAuth error code is not needed here; the error message alone is passed on to the
        // caller.
        var (token, error, _) = await RequestTokenAsync(clientId, clientSecret, form);

        if (token is null)
            return (null, error);

        // The refresh token is required for the later renewals
        if (string.IsNullOrWhiteSpace(token.RefreshToken))
            return (null, "Fortnox authorization error: refresh token is missing in the response");

        // A successful result always has both an access token and a refresh token, because
        // RequestTokenAsync and the check above reject either missing.
        return (token, null);
    }

    /// <summary>
    /// One request to the API with retries and throttling.
    /// </summary>
    public virtual async Task<FortnoxResponse<TResult>> SendAsync<TResult>(FortnoxConnection connection, HttpMethod method, string path, string rootName, object? body = null, IEnumerable<KeyValuePair<string, string>>? query = null, string? listRootName = null, bool emptyBody = false)
    {
        // The URL and the body are built once and reused by every attempt, so retries send exactly
        // the same request.
        var url = FortnoxIntegrationDefaults.ApiBaseUrl + path + BuildQuery(query);
        // A body is sent when one is given or emptyBody is set. Otherwise json is null and no
        // content is attached at all.
        var json = body is not null || emptyBody ? SerializeEnvelope(rootName, body) : null;
        // Whether the method is GET decides retry behavior after server errors and timeouts, and
        // whether a failed result is marked uncertain.
        var isGet = method == HttpMethod.Get;
        // Holds the token the API rejected with 401, so that EnsureAccessTokenAsync renews instead
        // of returning the same token again.
        string? declinedToken = null;
        // Allows exactly one renewal and repeat after a 401 per call; a second 401 ends in
        // ApplyError.
        var renewedAfterDecline = false;

        // The loop has no exit condition of its own. Each pass either returns a result or waits
        // and tries again, bounded by MaxAttemptsPerRequest and MaxRetryDelay.
        for (var attempt = 1; ; attempt++)
        {
            // Each attempt gets a fresh result, so error flags from an earlier attempt never carry
            // over into the one returned.
            var result = new FortnoxResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json
            };

            // The token is fetched again on each attempt, so a renewal made after a 401, or by
            // another caller meanwhile, is picked up.
            var (accessToken, tokenError) = await EnsureAccessTokenAsync(connection, declinedToken);
            // Without a token, nothing is sent. The token error is returned as an authorization
            // error, and the attempt is not logged.
            if (string.IsNullOrEmpty(accessToken))
            {
                result.Error = tokenError;
                result.IsAuthorizationError = true;
                return result;
            }

            // The wait for a timeslot comes after getting the token, so a slow renewal does not
            // use up the reserved slot.
            await WaitForSlotAsync(connection.RateKey);

            HttpResponseMessage? response = null;
            using (var request = new HttpRequestMessage(method, url))
            {
                // The token is trimmed, because stored tokens may carry surrounding whitespace.
                request.Headers.Authorization = new("Bearer", accessToken.Trim());
                request.Headers.Accept.Add(new("application/json"));
                if (json is not null)
                    request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // The timeout covers both the send and the body read; a server that stalls while
                // streaming the body ends the same way as one that never answers.
                using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(FortnoxIntegrationDefaults.RequestTimeoutSeconds));

                var retry = false;
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    // The response is kept outside the using block of the request, so its
                    // Retry-After header can still be read for the delay below.
                    response = await _httpClient.SendAsync(request, requestTimeout.Token);
                    var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                    stopwatch.Stop();

                    result.StatusCode = (int)response.StatusCode;
                    result.Body = responseBody;
                    result.IsSuccess = response.IsSuccessStatusCode;

                    if (result.IsSuccess)
                    {
                        // A success status can still become a failure here, if the body is not
                        // JSON or the expected root element is missing.
                        ReadData(result, rootName, listRootName, isGet);
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized && !renewedAfterDecline)
                    {
                        // The API may decline a still valid token, repeat once
                        // with a new token.
                        renewedAfterDecline = true;
                        // The rejected token is remembered and the repeat happens with no delay,
                        // because the delay below is zero for status 401.
                        declinedToken = accessToken;
                        retry = true;

                        // Keep the API response error for the log
                        (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);
                    }
                    else
                    {
                        // ApplyError sets the error flags and says whether a repeat makes sense,
                        // for example true for 429 and for a 5xx on GET.
                        retry = ApplyError(result, response.StatusCode, isGet);
                    }
                }
                catch (OperationCanceledException)
                {
                    // With no HttpResponseMessage, the status stays 0, and GetRetryDelay falls
                    // back to exponential backoff.
                    stopwatch.Stop();

                    // A request timeout (CTS 60 s), not a shutdown of the application
                    result.Error = $"Fortnox didn't respond {FortnoxIntegrationDefaults.RequestTimeoutSeconds} seconds, try again later";
                    result.IsTimeout = true;
                    // A POST or PUT that timed out may still have been carried out on the server,
                    // so it is marked uncertain and not repeated.
                    result.IsUncertain = !isGet;
                    retry = isGet;
                }
                catch (HttpRequestException ex)
                {
                    stopwatch.Stop();

                    // The status stays 0 in this case, because no HTTP response was received.
                    result.Error = "Fortnox request failed: " + ex.Message;

                    // Repeat a GET, or a request that did not reach the server
                    retry = isGet || ex.HttpRequestError == HttpRequestError.ConnectionError || ex.HttpRequestError == HttpRequestError.NameResolutionError;
                    // Only a non-GET whose request may have reached the server is uncertain.
                    // Connection and DNS failures are repeated for every method, because the
                    // request could not have arrived.
                    result.IsUncertain = !isGet && !retry;
                }

                // The duration covers the send and the body read of this attempt only, not the
                // slot wait or any retry delays.
                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                // Every attempt is logged, including ones that will be repeated, with its attempt
                // number.
                await LogRequestAsync(result, attempt, connection);

                // No delay before repeating with a renewed token
                var delay = retry && result.StatusCode != 401
                    ? GetRetryDelay(response, attempt)
                    : TimeSpan.Zero;
                // A 429 delays every caller sharing the rate key, not only this request.
                if (result.StatusCode == 429)
                    DelaySlots(connection.RateKey, delay);

                // Disposed only after GetRetryDelay has read the headers; it is null when an
                // exception happened before a response was received.
                response?.Dispose();

                // The loop ends when no repeat is asked for, the attempts are used up, or the
                // server asks for a wait longer than MaxRetryDelay. In that last case the result
                // is returned at once, with no sleep.
                if (!retry || attempt >= FortnoxIntegrationDefaults.MaxAttemptsPerRequest || delay > FortnoxIntegrationDefaults.MaxRetryDelay)
                {
                    // HTTP 429: we need to delay our processing
                    if (result.StatusCode == 429)
                    {
                        result.IsRateLimited = true;
                        // RetryAtUtc is the server's delay, or one minute when no delay is known,
                        // so callers can reschedule their own work.
                        result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                    }
                    // HTTP 401 after the renewed token as well
                    else if (result.StatusCode == 401 && !result.IsAuthorizationError)
                        ApplyError(result, HttpStatusCode.Unauthorized, isGet);

                    // The returned result is the one from the last attempt, with its body, status
                    // and error; results from earlier attempts are dropped.
                    return result;
                }

                // The sleep happens inside the request's using block; the request and its timeout
                // source are disposed when the next pass begins.
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay);
            }
        }
    }

    /// <summary>
    /// Parses the response body to the result (document root or list root).
    /// </summary>
    protected static void ReadData<TResult>(FortnoxResponse<TResult> result, string? rootName, string? listRootName, bool isGet)
    {
        // An empty success body leaves Data at its default and counts as success, for example a
        // PUT answered with no content.
        if (string.IsNullOrWhiteSpace(result.Body))
            return;

        try
        {
            // A top-level array or a scalar is rejected as a parse error.
            if (JToken.Parse(result.Body) is not JObject document)
                throw new JsonException("response body is not a json object");

            // List responses take their items from the list root. A missing or null list leaves
            // Data at its default, which is null for a List type, and paging data comes from
            // MetaInformation when present.
            if (!string.IsNullOrEmpty(listRootName))
            {
                var list = document.GetValue(listRootName, StringComparison.OrdinalIgnoreCase);
                result.Data = list is not null && list.Type != JTokenType.Null
                    ? list.ToObject<TResult>(_jsonSerializer)!
                    : default!;
                result.Meta = document.GetValue("MetaInformation", StringComparison.OrdinalIgnoreCase)?.ToObject<FortnoxMetaInformation>(_jsonSerializer);
                return;
            }

            // Without a root name, the whole document is converted to TResult.
            if (string.IsNullOrEmpty(rootName))
            {
                result.Data = document.ToObject<TResult>(_jsonSerializer)!;
                return;
            }

            // For single-entity calls, a missing root is an error even though the HTTP status was
            // a success.
            var root = document.GetValue(rootName, StringComparison.OrdinalIgnoreCase);
            if (root is null || root.Type == JTokenType.Null)
                throw new JsonException("root element " + rootName + " missing in the response body");

            result.Data = root.ToObject<TResult>(_jsonSerializer)!;
        }
        catch (Exception ex)
        {
            // Any exception during conversion turns the result into a failure, while StatusCode
            // and Body keep the server's answer.
            result.IsSuccess = false;
            // A POST or PUT that succeeded on the server but could not be read is marked
            // uncertain, because the change may already exist there.
            result.IsUncertain = !isGet;
            result.Error = "Fortnox response body parse error: " + ex.Message;
        }
    }

    /// <summary>
    /// A binary content from api (invoice pdf).
    /// </summary>
    public virtual async Task<(FortnoxResponse<object> Result, byte[] Content)> DownloadAsync(FortnoxConnection connection, string path)
    {
        // No query and no body: downloads are always GET requests, so every failure type below may
        // be repeated.
        var url = FortnoxIntegrationDefaults.ApiBaseUrl + path;
        string? declinedToken = null;
        var renewedAfterDecline = false;

        // The preferred content type first, the classic one after HTTP 406
        var accept = FortnoxIntegrationDefaults.PdfContentType;

        // The same loop and exit rules as SendAsync, with one extra repeat that switches the
        // Accept type after a 406.
        for (var attempt = 1; ; attempt++)
        {
            // Each attempt starts with a fresh result.
            var result = new FortnoxResponse<object>
            {
                Method = HttpMethod.Get.Method,
                Url = url
            };

            // A missing token ends the download with no content and an authorization error.
            var (accessToken, tokenError) = await EnsureAccessTokenAsync(connection, declinedToken);
            if (string.IsNullOrEmpty(accessToken))
            {
                result.Error = tokenError;
                result.IsAuthorizationError = true;
                return (result, null);
            }

            // Downloads share the rate key's timeslots with ordinary API requests.
            await WaitForSlotAsync(connection.RateKey);

            HttpResponseMessage? response = null;
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new("Bearer", accessToken.Trim());
                // Only one media type is offered per attempt: first the preferred PDF type, then,
                // after a 406, the octet stream type.
                request.Headers.Accept.Add(new(accept));

                // The same per-request timeout covers reading the whole file.
                using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(FortnoxIntegrationDefaults.RequestTimeoutSeconds));

                var retry = false;
                byte[]? content = null;
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    // The status is recorded before the body is read, so it survives when the read
                    // times out.
                    response = await _httpClient.SendAsync(request, requestTimeout.Token);
                    result.StatusCode = (int)response.StatusCode;
                    result.IsSuccess = response.IsSuccessStatusCode;

                    if (result.IsSuccess)
                    {
                        // The whole file is read into memory.
                        content = await response.Content.ReadAsByteArrayAsync(requestTimeout.Token);
                        var type = response.Content.Headers.ContentType?.MediaType;
                        // For a successful download, the log shows only the size and media type,
                        // not the binary content.
                        result.Body = $"{content.Length} bytes, {type}";

                        // PDF signature: "%PDF"
                        if (content.Length < 4 || content[0] != 0x25 || content[1] != 0x50 || content[2] != 0x44 || content[3] != 0x46)
                        {
                            // A success status with content that does not start with the PDF
                            // signature is turned into a failure. The content is decoded as UTF-8
                            // text, cut to 2,000 characters, and run through ParseError.
                            result.IsSuccess = false;
                            result.Body = Truncate(System.Text.Encoding.UTF8.GetString(content), 2000);
                            (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);
                            result.Error = "Fortnox didn't return a PDF document: " + result.Error;
                            // The bytes are dropped, so callers get content only when it is a real
                            // PDF.
                            content = null;
                        }
                    }
                    else
                    {
                        // Error bodies are read as text so that ParseError and the log can use
                        // them.
                        result.Body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                        // The first 401 leads to one repeat with a renewed token, as in SendAsync.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && !renewedAfterDecline)
                        {
                            renewedAfterDecline = true;
                            declinedToken = accessToken;
                            retry = true;
                        }
                        else if (response.StatusCode == HttpStatusCode.NotAcceptable && accept != FortnoxIntegrationDefaults.OctetStreamContentType)
                        {
                            // Preferred type not accepted: use the classic one
                            accept = FortnoxIntegrationDefaults.OctetStreamContentType;
                            // The check on the current Accept type ensures the switch to octet
                            // stream happens only once. A second 406 goes to ApplyError and is
                            // reported as a validation error.
                            retry = true;
                        }
                        else
                        {
                            // GET is passed as true, so a 5xx is repeated.
                            retry = ApplyError(result, response.StatusCode, true);
                        }
                    }
                    stopwatch.Stop();
                }
                catch (OperationCanceledException)
                {
                    stopwatch.Stop();

                    // A request timeout (CTS 60 s), not a shutdown of the application
                    result.Error = $"Fortnox didn't respond {FortnoxIntegrationDefaults.RequestTimeoutSeconds} seconds, try again later";
                    result.IsTimeout = true;
                    // Unlike SendAsync, a failed download is never marked uncertain, because
                    // repeating a GET changes nothing on the server.
                    retry = true; // A GET: the answer can be retrieved again without problems
                }
                catch (HttpRequestException ex)
                {
                    stopwatch.Stop();

                    result.Error = "Fortnox request failed: " + ex.Message;
                    retry = true; // A GET: the answer can be retrieved again without problems
                }

                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                await LogRequestAsync(result, attempt, connection);

                // Repeats after a 401 or a 406 start at once. Only rate limits, server errors and
                // network failures wait for the backoff or the Retry-After time.
                var delay = retry && result.StatusCode is not 401 and not 406
                    ? GetRetryDelay(response, attempt)
                    : TimeSpan.Zero;
                // A 429 pushes back the shared slot for every caller with this rate key.
                if (result.StatusCode == 429)
                    DelaySlots(connection.RateKey, delay);

                response?.Dispose();

                // The same exit rule as in SendAsync: no repeat requested, attempts used up, or a
                // requested wait above MaxRetryDelay.
                if (!retry || attempt >= FortnoxIntegrationDefaults.MaxAttemptsPerRequest || delay > FortnoxIntegrationDefaults.MaxRetryDelay)
                {
                    if (result.StatusCode == 429)
                    {
                        result.IsRateLimited = true;
                        // As in SendAsync, the retry time falls back to one minute when no delay
                        // is known.
                        result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                    }
                    else if (!result.IsSuccess && string.IsNullOrEmpty(result.Error))
                        ApplyError(result, (HttpStatusCode)result.StatusCode, true);

                    // The content is null on every failure, and only a verified PDF is returned.
                    return (result, content);
                }

                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay);
            }
        }
    }

    /* === Resource groups === */

    public virtual Task<FortnoxResponse<FortnoxCompanyInformation>> GetCompanyInformationAsync(FortnoxConnection connection)
    {
        // Single-object reads pass only a path and a root name: no body, no query and no list
        // root.
        return SendAsync<FortnoxCompanyInformation>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.CompanyInformationPath, FortnoxIntegrationDefaults.CompanyInformationRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxCompanySettings>> GetCompanySettingsAsync(FortnoxConnection connection)
    {
        return SendAsync<FortnoxCompanySettings>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.CompanySettingsPath, FortnoxIntegrationDefaults.CompanySettingsRoot);
    }

    public virtual Task<FortnoxResponse<List<FortnoxFinancialYear>>> GetFinancialYearsAsync(FortnoxConnection connection, DateTime date)
    {
        // Financial years are asked for by date, formatted by FormatDate, and read from the list
        // root.
        return SendAsync<List<FortnoxFinancialYear>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.FinancialYearsPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("date", FormatDate(date))
        }, FortnoxIntegrationDefaults.FinancialYearsListRoot);
    }

    public virtual Task<FortnoxResponse<List<FortnoxTermsOfPayment>>> GetTermsOfPaymentsAsync(FortnoxConnection connection)
    {
        // Only one page of up to ListPageSize items is fetched, because no page parameter is sent
        // and there is no loop over pages.
        return SendAsync<List<FortnoxTermsOfPayment>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.TermsOfPaymentPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("limit", FortnoxIntegrationDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture))
        }, FortnoxIntegrationDefaults.TermsOfPaymentListRoot);
    }

    public virtual Task<FortnoxResponse<List<FortnoxModeOfPayment>>> GetModesOfPaymentsAsync(FortnoxConnection connection)
    {
        return SendAsync<List<FortnoxModeOfPayment>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.ModesOfPaymentPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("limit", FortnoxIntegrationDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture))
        }, FortnoxIntegrationDefaults.ModesOfPaymentListRoot);
    }

    public virtual Task<FortnoxResponse<List<FortnoxCurrency>>> GetCurrenciesAsync(FortnoxConnection connection)
    {
        return SendAsync<List<FortnoxCurrency>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.CurrenciesPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("limit", FortnoxIntegrationDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture))
        }, FortnoxIntegrationDefaults.CurrenciesListRoot);
    }

    public virtual Task<FortnoxResponse<List<FortnoxUnit>>> GetUnitsAsync(FortnoxConnection connection)
    {
        return SendAsync<List<FortnoxUnit>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.UnitsPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("limit", FortnoxIntegrationDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture))
        }, FortnoxIntegrationDefaults.UnitsListRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxUnit>> CreateUnitAsync(FortnoxConnection connection, FortnoxUnit unit)
    {
        return SendAsync<FortnoxUnit>(connection, HttpMethod.Post, FortnoxIntegrationDefaults.UnitsPath, FortnoxIntegrationDefaults.UnitRoot, unit);
    }

    public virtual Task<FortnoxResponse<List<FortnoxPrintTemplate>>> GetPrintTemplatesAsync(FortnoxConnection connection)
    {
        return SendAsync<List<FortnoxPrintTemplate>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.PrintTemplatesPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("type", FortnoxIntegrationDefaults.PrintTemplateTypeInvoice)
        }, FortnoxIntegrationDefaults.PrintTemplatesListRoot);
    }

    public virtual Task<FortnoxResponse<List<FortnoxPreDefinedAccount>>> GetPreDefinedAccountsAsync(FortnoxConnection connection)
    {
        // No query parameters are sent, so the server's default page size applies.
        return SendAsync<List<FortnoxPreDefinedAccount>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.PreDefinedAccountsPath, null, null, null, FortnoxIntegrationDefaults.PreDefinedAccountsListRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxCustomer>> GetCustomerAsync(FortnoxConnection connection, string customerNumber)
    {
        // The customer number is escaped as one path segment, so characters like '/' or spaces
        // cannot change the path.
        return SendAsync<FortnoxCustomer>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.CustomersPath + "/" + Uri.EscapeDataString(customerNumber), FortnoxIntegrationDefaults.CustomerRoot);
    }

    /// <summary>
    /// Customers by e-mail, with a filter parameter.
    /// </summary>
    public virtual Task<FortnoxResponse<List<FortnoxCustomer>>> FindCustomersByEmailAsync(FortnoxConnection connection, string email)
    {
        // A null e-mail is trimmed to null, and BuildQuery then drops it, so only the active
        // filter is sent.
        return SendAsync<List<FortnoxCustomer>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.CustomersPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("email", email?.Trim()!),
            new("filter", "active")
        }, FortnoxIntegrationDefaults.CustomersListRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxCustomer>> CreateCustomerAsync(FortnoxConnection connection, FortnoxCustomer customer)
    {
        // Creation uses a separate root name for the request and the response, while update and
        // get use CustomerRoot.
        return SendAsync<FortnoxCustomer>(connection, HttpMethod.Post, FortnoxIntegrationDefaults.CustomersPath, FortnoxIntegrationDefaults.CustomerCreateRoot, customer);
    }

    public virtual Task<FortnoxResponse<FortnoxCustomer>> UpdateCustomerAsync(FortnoxConnection connection, string customerNumber, FortnoxCustomer customer)
    {
        return SendAsync<FortnoxCustomer>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.CustomersPath + "/" + Uri.EscapeDataString(customerNumber), FortnoxIntegrationDefaults.CustomerRoot, customer);
    }

    public virtual Task<FortnoxResponse<FortnoxArticle>> GetArticleAsync(FortnoxConnection connection, string articleNumber)
    {
        return SendAsync<FortnoxArticle>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.ArticlesPath + "/" + Uri.EscapeDataString(articleNumber), FortnoxIntegrationDefaults.ArticleRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxArticle>> CreateArticleAsync(FortnoxConnection connection, FortnoxArticle article)
    {
        return SendAsync<FortnoxArticle>(connection, HttpMethod.Post, FortnoxIntegrationDefaults.ArticlesPath, FortnoxIntegrationDefaults.ArticleCreateRoot, article);
    }

    /* === Invoices === */

    public virtual Task<FortnoxResponse<FortnoxInvoice>> CreateInvoiceAsync(FortnoxConnection connection, FortnoxInvoice invoice)
    {
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Post, FortnoxIntegrationDefaults.InvoicesPath, FortnoxIntegrationDefaults.InvoiceCreateRoot, invoice);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> GetInvoiceAsync(FortnoxConnection connection, string invoiceNumber)
    {
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber), FortnoxIntegrationDefaults.InvoiceRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> UpdateInvoiceAsync(FortnoxConnection connection, string invoiceNumber, FortnoxInvoice invoice)
    {
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber), FortnoxIntegrationDefaults.InvoiceRoot, invoice);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> BookkeepInvoiceAsync(FortnoxConnection connection, string invoiceNumber)
    {
        // Bookkeeping is a PUT with emptyBody, so it sends {"Invoice":{}} instead of no content.
        // Because it is not a GET, a 5xx or a timeout is not repeated but marked uncertain.
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber) + "/bookkeep", FortnoxIntegrationDefaults.InvoiceRoot, null, null, null, true);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> CancelInvoiceAsync(FortnoxConnection connection, string invoiceNumber)
    {
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber) + "/cancel", FortnoxIntegrationDefaults.InvoiceRoot, null, null, null, true);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> CreditInvoiceAsync(FortnoxConnection connection, string invoiceNumber)
    {
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber) + "/credit", FortnoxIntegrationDefaults.InvoiceRoot, null, null, null, true);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> EmailInvoiceAsync(FortnoxConnection connection, string invoiceNumber)
    {
        // This action is sent as a GET, so unlike the PUT actions it is repeated after a 5xx or a
        // timeout.
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber) + "/email", FortnoxIntegrationDefaults.InvoiceRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> SetInvoiceSentAsync(FortnoxConnection connection, string invoiceNumber)
    {
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber) + "/externalprint", FortnoxIntegrationDefaults.InvoiceRoot, null, null, null, true);
    }

    public virtual Task<(FortnoxResponse<object>, byte[])> DownloadInvoicePdfAsync(FortnoxConnection connection, string invoiceNumber)
    {
        // The PDF path is appended after the escaped invoice number.
        return DownloadAsync(connection, FortnoxIntegrationDefaults.InvoicesPath + "/" + Uri.EscapeDataString(invoiceNumber) + FortnoxIntegrationDefaults.InvoicePdfPath);
    }

    public virtual async Task<FortnoxResponse<List<FortnoxInvoice>>> ListInvoicesAsync(FortnoxConnection connection, IEnumerable<KeyValuePair<string, string>>? filters, int page = 1, int limit = FortnoxIntegrationDefaults.ListPageSize)
    {
        // Filters come first and limit and page are added after them. A limit or page inside
        // filters is not removed, so both appear in the query.
        var parameters = new List<KeyValuePair<string, string>>();
        if (filters is not null)
            parameters.AddRange(filters);

        parameters.Add(new("limit", limit.ToString(CultureInfo.InvariantCulture)));
        // A page below 1 is raised to 1; the limit is sent as given.
        parameters.Add(new("page", Math.Max(1, page).ToString(CultureInfo.InvariantCulture)));

        return await SendAsync<List<FortnoxInvoice>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.InvoicesPath, null, null, parameters, FortnoxIntegrationDefaults.InvoiceListRoot);
    }

    /* === Invoice payments === */

    public virtual Task<FortnoxResponse<FortnoxInvoicePayment>> CreateInvoicePaymentAsync(FortnoxConnection connection, FortnoxInvoicePayment payment)
    {
        return SendAsync<FortnoxInvoicePayment>(connection, HttpMethod.Post, FortnoxIntegrationDefaults.InvoicePaymentsPath, FortnoxIntegrationDefaults.InvoicePaymentCreateRoot, payment);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoicePayment>> BookkeepInvoicePaymentAsync(FortnoxConnection connection, string paymentNumber)
    {
        return SendAsync<FortnoxInvoicePayment>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.InvoicePaymentsPath + "/" + Uri.EscapeDataString(paymentNumber) + "/bookkeep", FortnoxIntegrationDefaults.InvoicePaymentCreateRoot, null, null, null, true);
    }

    public virtual Task<FortnoxResponse<List<FortnoxInvoicePayment>>> ListInvoicePaymentsAsync(FortnoxConnection connection, string invoiceNumber)
    {
        return SendAsync<List<FortnoxInvoicePayment>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.InvoicePaymentsPath, null, null, new List<KeyValuePair<string, string>>
        {
            new("invoicenumber", invoiceNumber),
            new("limit", FortnoxIntegrationDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture))
        }, FortnoxIntegrationDefaults.InvoicePaymentListRoot);
    }

    /* === Orders === */

    public virtual Task<FortnoxResponse<FortnoxOrder>> CreateOrderAsync(FortnoxConnection connection, FortnoxOrder order)
    {
        return SendAsync<FortnoxOrder>(connection, HttpMethod.Post, FortnoxIntegrationDefaults.OrdersPath, FortnoxIntegrationDefaults.OrderCreateRoot, order);
    }

    public virtual Task<FortnoxResponse<FortnoxOrder>> GetOrderAsync(FortnoxConnection connection, string orderNumber)
    {
        return SendAsync<FortnoxOrder>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderNumber), FortnoxIntegrationDefaults.OrderRoot);
    }

    public virtual Task<FortnoxResponse<FortnoxOrder>> CancelOrderAsync(FortnoxConnection connection, string orderNumber)
    {
        return SendAsync<FortnoxOrder>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderNumber) + "/cancel", FortnoxIntegrationDefaults.OrderRoot, null, null, null, true);
    }

    public virtual Task<FortnoxResponse<FortnoxInvoice>> CreateInvoiceFromOrderAsync(FortnoxConnection connection, string orderNumber)
    {
        // Neither a body nor emptyBody is given, so this PUT is sent with no content at all, and
        // the answer is read from the Invoice root.
        return SendAsync<FortnoxInvoice>(connection, HttpMethod.Put, FortnoxIntegrationDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderNumber) + "/createinvoice", FortnoxIntegrationDefaults.InvoiceRoot);
    }

    public virtual Task<(FortnoxResponse<object>, byte[])> DownloadOrderPdfAsync(FortnoxConnection connection, string orderNumber)
    {
        return DownloadAsync(connection, FortnoxIntegrationDefaults.OrdersPath + "/" + Uri.EscapeDataString(orderNumber) + FortnoxIntegrationDefaults.OrderPdfPath);
    }

    public virtual async Task<FortnoxResponse<List<FortnoxOrder>>> ListOrdersAsync(FortnoxConnection connection, IEnumerable<KeyValuePair<string, string>>? filters, int page = 1, int limit = FortnoxIntegrationDefaults.ListPageSize)
    {
        var parameters = new List<KeyValuePair<string, string>>();
        if (filters is not null)
            parameters.AddRange(filters);

        parameters.Add(new("limit", limit.ToString(CultureInfo.InvariantCulture)));
        parameters.Add(new("page", Math.Max(1, page).ToString(CultureInfo.InvariantCulture)));

        return await SendAsync<List<FortnoxOrder>>(connection, HttpMethod.Get, FortnoxIntegrationDefaults.OrdersPath, null, null, parameters, FortnoxIntegrationDefaults.OrderListRoot);
    }

    /// <summary>
    /// Next free request timeslot of one rate key
    /// </summary>
    private class RateSlot
    {
        /// <summary>
        /// Locks only Next; WaitForSlotAsync and DelaySlots both change it under this lock.
        /// </summary>
        public readonly object Lock = new();

        /// <summary>
        /// Starts at DateTime.MinValue, so the first request for a new rate key never waits.
        /// </summary>
        public DateTime Next = DateTime.MinValue;
    }

    /// <summary>
    /// Tokens kept in memory when storing them failed
    /// </summary>
    protected class MemoryToken
    {
        /// <summary>
        /// Access and refresh tokens received by the renewal that could not be persisted.
        /// </summary>
        public string? AccessToken { get; set; }

        public string? RefreshToken { get; set; }

        /// <summary>
        /// The refresh token spent to get these tokens. EnsureAccessTokenAsync uses the memory copy
        /// only while the stored refresh token still equals this value, or when none is stored.
        /// </summary>
        public string? PreviousRefreshToken { get; set; }

        /// <summary>
        /// An absolute UTC time, computed from expires_in at the moment of renewal.
        /// </summary>
        public DateTime ExpiresOnUtc { get; set; }

        public string? Scope { get; set; }
    }
}
