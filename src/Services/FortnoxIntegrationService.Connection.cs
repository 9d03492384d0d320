/*
 * Handles the connection side of the integration service. It checks settings for readiness,
 * encrypts stored credentials, and builds a FortnoxConnection whose hooks write refreshed tokens
 * back. It also tests, disconnects and resets the connection, serves cached reference lists and
 * handles invoice PDFs. Connection tests and authorization both compare the company's database
 * number with the stored one and clear the cache when it changes. PDFs are kept on disk by
 * database and document number, so each file is downloaded once and read from disk afterwards.
 */
using System.Globalization;
using System.IO;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Connection

    /// <summary>
    /// Returns whether client credentials are configured
    /// </summary>
    public virtual bool HasCredentials(FortnoxIntegrationSettings settings)
    {
        // Only checks that both values are present; whether the secret can be decrypted is not
        // tested here.
        return settings is not null
            && !string.IsNullOrWhiteSpace(settings.ClientId)
            && !string.IsNullOrWhiteSpace(settings.ClientSecret);
    }

    /// <summary>
    /// Returns whether a refresh token and database number are configured
    /// </summary>
    public virtual bool IsConnected(FortnoxIntegrationSettings settings)
    {
        // Reads the stored, encrypted refresh token text. A database number of 0, as
        // ClearConnectionValuesAsync leaves it, makes this false even when a token is present.
        return HasCredentials(settings)
            && !string.IsNullOrWhiteSpace(settings.RefreshToken)
            && settings.DatabaseNumber > 0;
    }

    /// <summary>
    /// Returns whether automatic export can run
    /// </summary>
    public virtual bool IsEnabledAndConfigured(FortnoxIntegrationSettings settings)
    {
        // A null settings object yields false through ?. and any stored connection error blocks
        // automatic export. CompleteAuthorizationAsync writes an empty ConnectionError value.
        return settings?.Enabled == true
            && IsConnected(settings)
            && string.IsNullOrWhiteSpace(settings.ConnectionError);
    }

    /// <summary>
    /// Protects a credential before persistence
    /// </summary>
    public virtual string EncryptSecret(string value)
    {
        // The value is trimmed before encryption. A blank value is stored as an empty string,
        // which DecryptSecret maps back to empty.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : _encryptionService.EncryptText(value.Trim());
    }

    /// <summary>
    /// Reads a protected credential value
    /// </summary>
    public virtual string DecryptSecret(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Any decryption failure returns an empty string, so callers cannot tell an undecryptable
        // secret from a missing one.
        try
        {
            return _encryptionService.DecryptText(value.Trim())?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Creates a connection context with hooks that persist refreshed tokens
    /// </summary>
    public virtual async Task<FortnoxConnection> CreateConnectionAsync(FortnoxIntegrationSettings settings, int storeId)
    {
        // The client secret and both tokens are held decrypted on the connection. The three hooks
        // are bound to storeId, the scope passed in, not to TokenStoreId.
        return new FortnoxConnection
        {
            StoreId = storeId,
            TokenStoreId = await GetTokenStoreIdAsync(storeId),
            ClientId = settings.ClientId?.Trim(),
            ClientSecret = DecryptSecret(settings.ClientSecret),
            Scopes = FortnoxHttpClient.NormalizeScopes(settings.Scopes),
            AccessToken = DecryptSecret(settings.AccessToken),
            RefreshToken = DecryptSecret(settings.RefreshToken),
            AccessTokenExpiresOnUtc = settings.AccessTokenExpiresOnUtc,
            DatabaseNumber = settings.DatabaseNumber,
            SaveTokensAsync = (accessToken, refreshToken, expiresOnUtc, scope) => SaveTokensAsync(storeId, accessToken, refreshToken, expiresOnUtc, scope),
            ReloadTokensAsync = () => ReloadTokensAsync(storeId),
            MarkConnectionErrorAsync = error => MarkConnectionErrorAsync(storeId, error)
        };
    }

    /// <summary>
    /// Performs a minimal company request and persists connection details
    /// </summary>
    public virtual async Task<(FortnoxCompanyInformation, string, string)> TestConnectionAsync(int storeScope)
    {
        // Failures come back as resource keys in the third item. Missing credentials or a missing
        // refresh token return before any request and are not logged.
        var settings = await _stateService.LoadSettingsAsync(storeScope);

        if (!HasCredentials(settings))
            return (null, null, "Admin.FortnoxIntegration.Connection.Missing");

        if (string.IsNullOrWhiteSpace(settings.RefreshToken))
            return (null, null, "Admin.FortnoxIntegration.Connection.RefreshTokenMissing");

        var connection = await CreateConnectionAsync(settings, storeScope);
        var (company, vatNumber, accountingMethod, error, details, _) = await ReadCompanyAsync(connection);

        // A null company, or one whose database number is missing, 0 or below, counts as a failed
        // connection.
        if (company is not { DatabaseNumber: > 0 })
        {
            error ??= "Admin.FortnoxIntegration.Connection.Missing";
            await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection,
                FortnoxLogLevel.Error, $"Fortnox connection failed: {error}", details);
            return (null, null, error);
        }

        if (company.DatabaseNumber != settings.DatabaseNumber)
            await ClearCacheAsync();

        await SaveCompanyInformationAsync(storeScope, false, company, vatNumber, accountingMethod);

        await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection,
            FortnoxLogLevel.Success, $"Connected to Fortnox company {company.CompanyName} " +
                $"({company.OrganizationNumber}), database {company.DatabaseNumber}. " +
                $"Accounting method: {(string.IsNullOrEmpty(accountingMethod) ? "unknown" : accountingMethod)}.", details);

        // The second item is the accounting method, not the VAT number read above.
        return (company, accountingMethod, null);
    }

    /// <summary>
    /// Clears the stored connection values
    /// </summary>
    public virtual async Task<(bool, string)> DisconnectAsync(int storeScope)
    {
        var settings = await _stateService.LoadSettingsAsync(storeScope);
        var tokenStoreId = await GetTokenStoreIdAsync(storeScope);
        // A store scope whose token store id is 0 is refused with the EnableOverrideRequired key.
        if (storeScope > 0 && tokenStoreId == 0)
            return (false, "Admin.FortnoxIntegration.Connection.EnableOverrideRequired");

        // The shared scope has its values blanked in place, while a store scope has its values
        // deleted through DeleteConnectionValuesAsync.
        if (storeScope == 0)
            await ClearConnectionValuesAsync(0);
        else
            await DeleteConnectionValuesAsync(storeScope);

        await ClearCacheAsync();

        // The settings were loaded before the clearing, so the log call receives the
        // pre-disconnect settings; the message is a resource key.
        await _logService.LogAsync(settings, storeScope, FortnoxLogType.Connection,
            FortnoxLogLevel.Success, storeScope == 0
                ? "Admin.FortnoxIntegration.Connection.ResetLogMessage"
                : "Admin.FortnoxIntegration.Connection.DisconnectLogMessage");

        return (true, null);
    }

    /// <summary>
    /// Removes only the technically dependent Fortnox database state
    /// </summary>
    public virtual async Task ResetConnectionAsync(int storeScope)
    {
        // Unlike DisconnectAsync, this blanks the values for any scope, store scopes included,
        // with no override check and no log entry.
        await ClearConnectionValuesAsync(storeScope);
        await ClearCacheAsync();
    }

    /// <summary>
    /// Clears cached reference data
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        // Removes every static cache entry whose key starts with the Fortnox prefix, whichever
        // store or database it was cached for.
        await _staticCacheManager.RemoveByPrefixAsync(FortnoxCacheKeys.FortnoxPrefix);
    }

    #endregion

    #region Core Settings

    /// <summary>
    /// Returns payment terms from the connected database
    /// </summary>
    public virtual Task<(IList<FortnoxTermsOfPayment>, string)> GetTermsOfPaymentsAsync(FortnoxIntegrationSettings settings, int storeId)
    {
        // The five list getters share GetCachedListAsync and differ only in the cache key and the
        // client call that fills it.
        return GetCachedListAsync(settings, storeId, FortnoxCacheKeys.TermsOfPaymentsCacheKey,
            connection => _fortnoxHttpClient.GetTermsOfPaymentsAsync(connection));
    }

    /// <summary>
    /// Returns payment methods from the connected database
    /// </summary>
    public virtual Task<(IList<FortnoxModeOfPayment>, string)> GetModesOfPaymentsAsync(FortnoxIntegrationSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, FortnoxCacheKeys.ModesOfPaymentsCacheKey,
            connection => _fortnoxHttpClient.GetModesOfPaymentsAsync(connection));
    }

    /// <summary>
    /// Returns currencies from the connected database
    /// </summary>
    public virtual Task<(IList<FortnoxCurrency>, string)> GetCurrenciesAsync(FortnoxIntegrationSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, FortnoxCacheKeys.CurrenciesCacheKey,
            connection => _fortnoxHttpClient.GetCurrenciesAsync(connection));
    }

    /// <summary>
    /// Returns units from the connected database
    /// </summary>
    public virtual Task<(IList<FortnoxUnit>, string)> GetUnitsAsync(FortnoxIntegrationSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, FortnoxCacheKeys.UnitsCacheKey,
            connection => _fortnoxHttpClient.GetUnitsAsync(connection));
    }

    /// <summary>
    /// Returns print templates from the connected database
    /// </summary>
    public virtual Task<(IList<FortnoxPrintTemplate>, string)> GetPrintTemplatesAsync(FortnoxIntegrationSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, FortnoxCacheKeys.PrintTemplatesCacheKey,
            connection => _fortnoxHttpClient.GetPrintTemplatesAsync(connection));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Trims the number, falls back to the invariant order id when the number is blank, and strips
    /// characters invalid in file names. Prefix "Faktura" with number " 1001 " gives
    /// "Faktura_1001.pdf", and a blank number on order 42 gives "Faktura_42.pdf".
    /// </summary>
    protected static string GetPdfFileName(string prefix, string number, int orderId)
    {
        var value = prefix + "_" + (string.IsNullOrWhiteSpace(number)
            ? orderId.ToString(CultureInfo.InvariantCulture)
            : number.Trim());

        return string.Concat(value.Split(Path.GetInvalidFileNameChars())) + ".pdf";
    }

    /// <summary>
    /// Creates the export folder on first use. The stored name starts with the database number and
    /// the document number, so the same invoice number in two Fortnox databases maps to different
    /// files: database 7, number 1001 and "Faktura_1001.pdf" give "7_1001_Faktura_1001.pdf".
    /// </summary>
    protected virtual string GetPdfPath(int databaseNumber, string number, string fileName)
    {
        var directory = _fileProvider.MapPath("~/files/exports/fortnox");
        if (!_fileProvider.DirectoryExists(directory))
            _fileProvider.CreateDirectory(directory);

        return _fileProvider.Combine(directory,
            string.Concat($"{databaseNumber}_{number}_{fileName}".Split(Path.GetInvalidFileNameChars())));
    }

    protected virtual async Task<(byte[] Content, string Path, string FileName, string Error, bool ConnectionProblem, DateTime? RetryAtUtc)>
        GetInvoicePdfAsync(FortnoxOrderSync record, FortnoxConnection connection)
    {
        var fileName = GetPdfFileName("Faktura", record.InvoiceNumber, record.OrderId);
        var path = GetPdfPath(record.DatabaseNumber, record.InvoiceNumber, fileName);
        // A file already on disk is returned without contacting Fortnox, so a stored PDF is not
        // downloaded again.
        if (_fileProvider.FileExists(path))
            return (await _fileProvider.ReadAllBytesAsync(path), path, fileName, null, false, null);

        var (response, content) = await _fortnoxHttpClient.DownloadInvoicePdfAsync(connection, record.InvoiceNumber);
        // A successful response with no bytes is still a failure. The error falls back to the
        // PdfStorageFailed key, and the response's connection-problem flag and retry time are
        // passed on.
        if (!response.IsSuccess || content == null || content.Length == 0)
            return (null, null, fileName, response.Error ?? "Admin.FortnoxIntegration.Functionality.PdfStorageFailed",
                response.IsConnectionProblem, response.RetryAtUtc);

        // The file is written only after a non-empty download, so a failed download leaves nothing
        // on disk.
        await _fileProvider.WriteAllBytesAsync(path, content);
        return (content, path, fileName, null, false, null);
    }

    protected virtual async Task FailDocumentAsync(FortnoxOrderSync record, Order order,
        FortnoxIntegrationSettings settings, string error, string details, bool retryable = true)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = "Admin.FortnoxIntegration.Functionality.ExportFailed";

        // Used only in the log text, with a floor of 1 so that a setting of 0 or below shows as 1.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        // RegisterFailedAttempt decides from the record, the settings and the retryable flag
        // whether this failure is final. A final failure marks the document Abandoned instead of
        // Failed.
        var finalAttempt = RegisterFailedAttempt(record, settings, error, retryable);
        record.DocumentStatus = finalAttempt ? FortnoxDocumentStatus.Abandoned : FortnoxDocumentStatus.Failed;
        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.Document,
            FortnoxLogLevel.Warning, $"Fortnox invoice {record.InvoiceNumber} for order " +
                $"{GetOrderNumber(order, record)} failed, attempt {record.Attempts} of {maxAttempts}. {error}",
            details, record.OrderId);
    }

    #endregion
}
