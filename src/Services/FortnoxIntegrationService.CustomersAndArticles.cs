/*
 * Maps an order's customer and its line articles onto Fortnox records before an invoice is sent.
 * ResolvePerCustomerAsync looks up the customer number built from the configured prefix and the
 * local customer id, falls back to an active Fortnox customer with the same email, creates one
 * when neither exists, and otherwise updates only the VAT type, VAT number and type that differ
 * from the order. ResolveArticlesAsync checks each distinct article number, creates missing ones
 * in MatchAndCreate mode and writes the resolved number onto every matching draft row. Both use
 * the static cache, keyed by the Fortnox database number, so later orders skip the remote lookups;
 * the customer entry also stores the reconciled fields and is reused only while they still match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService

{
    /// <summary>
    /// Per-order semaphores.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _orderSemaphores = new();

    /// <summary>
    /// Resolves the Fortnox customer for the order's customer. Finds (or creates) the customer in
    /// Fortnox's customer registry and brings its VAT type, VAT number and type in line with the order.
    /// </summary>
    protected virtual async Task<CustomerOutcome> ResolvePerCustomerAsync(Order order, FortnoxIntegrationSettings settings, FortnoxConnection connection, FortnoxInvoiceDraft draft, IList<string> warnings)
    {
        // The prepared customer is both the record created in Fortnox and the source of the fields
        // compared against an existing customer.
        var prepared = await _invoiceBuilder.PrepareCustomerAsync(order, settings, draft, false);
        // The prefix is trimmed; e.g. prefix "WEB" and customer id 42 give "WEB42", and a blank
        // prefix gives "42".
        var customerPrefix = string.IsNullOrWhiteSpace(settings.CustomerNumberPrefix) ? "" : settings.CustomerNumberPrefix.Trim();
        var lookupNumber = $"{customerPrefix}{order.CustomerId}";

        // The cache key uses the database number and the local customer id, not the prefixed
        // Fortnox number.
        var outcome = new CustomerOutcome
        {
            CacheKey = _staticCacheManager.PrepareKeyForDefaultCache(FortnoxCacheKeys.CustomerNumberCacheKey, connection.DatabaseNumber, $"{order.CustomerId}".ToLowerInvariant())
        };

        // A number that is too long is rejected as non-retryable before any remote call or cache
        // read.
        if (lookupNumber.Length > FortnoxIntegrationDefaults.MaxCustomerNumberLength)
        {
            outcome.Error = $"Mapped customer number '{lookupNumber}' exceeds {FortnoxIntegrationDefaults.MaxCustomerNumberLength} characters.";
            outcome.Retryable = false;
            return outcome;
        }

        // The cached entry holds the customer number together with the fields it was last reconciled against.
        var signature = $"{prepared.VATType}|{prepared.VATNumber}|{prepared.Type}";
        // Cached values have the form "number|VATType|VATNumber|Type", written at the end of each
        // successful resolution.
        var cachedEntry = await _staticCacheManager.GetAsync<string>(outcome.CacheKey);
        if (!string.IsNullOrEmpty(cachedEntry))
        {
            // Splitting into at most two parts keeps the whole signature together; e.g.
            // "WEB42|A|B|C" gives "WEB42" and "A|B|C". A case-insensitive signature match returns
            // the cached number, while a mismatch falls through to a fresh lookup and
            // reconciliation.
            var cachedParts = cachedEntry.Split('|', 2);
            if (cachedParts.Length == 2 && string.Equals(cachedParts[1], signature, StringComparison.InvariantCultureIgnoreCase))
            {
                outcome.CustomerNumber = cachedParts[0];
                return outcome;
            }
        }

        // Fortnox resolution is keyed by the local customer id with prefix.
        FortnoxCustomer existing = null;
        // Not found is the only failure that continues; any other error ends the resolution
        // through Fail.
        var existingCustomerResponse = await _fortnoxHttpClient.GetCustomerAsync(connection, lookupNumber);

        if (existingCustomerResponse.IsSuccess && existingCustomerResponse.Data != null)
            existing = existingCustomerResponse.Data;
        else if (!existingCustomerResponse.IsNotFound)
            return outcome.Fail(existingCustomerResponse, $"Fetching Fortnox customer '{lookupNumber}': {existingCustomerResponse.Error}");

        // The email search runs only when the mapped number isn't found and the draft has an
        // email.
        if (existing == null && !string.IsNullOrWhiteSpace(draft.CustomerEmail))
        {
            var emailResponse = await _fortnoxHttpClient.FindCustomersByEmailAsync(connection, draft.CustomerEmail);
            if (!emailResponse.IsSuccess)
                return outcome.Fail(emailResponse, $"Matching Fortnox customers by email: {emailResponse.Error}");

            // A match needs a customer number, a customer not marked inactive (Active null counts
            // as active) and an email equal after trimming, ignoring case; several matches are
            // narrowed to the first customer number in sort order, so the pick is repeatable.
            var emailMatch = emailResponse.Data?
                .Where(customer => !string.IsNullOrWhiteSpace(customer.CustomerNumber)
                    && customer.Active != false
                    && string.Equals(customer.Email?.Trim(), draft.CustomerEmail.Trim(), StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(customer => customer.CustomerNumber)
                .FirstOrDefault();

            if (emailMatch != null)
            {
                // The matched customer is fetched by number to get the full record whose fields
                // are compared below.
                var emailMatchResponse = await _fortnoxHttpClient.GetCustomerAsync(connection, emailMatch.CustomerNumber!);

                if (!emailMatchResponse.IsSuccess || emailMatchResponse.Data == null)
                    return outcome.Fail(emailMatchResponse, $"Fetching Fortnox customer '{emailMatch.CustomerNumber}': {emailMatchResponse.Error}");

                existing = emailMatchResponse.Data;
            }
        }

        // No customer was found by number or email, so one is created under the mapped number.
        if (existing == null)
        {
            prepared.CustomerNumber = lookupNumber;
            var createResponse = await _fortnoxHttpClient.CreateCustomerAsync(connection, prepared);
            if (!createResponse.IsSuccess)
            {
                outcome.Fail(createResponse, $"Creating Fortnox customer '{lookupNumber}': {createResponse.Error}");
                // Validation errors are made non-retryable, since resending the same data would
                // fail again; other failures keep what Fail set.
                if (createResponse.IsValidationError)
                {
                    outcome.Retryable = false;
                    if (FortnoxIntegrationDefaults.NotFoundErrorCodes.Contains(createResponse.ErrorCode))
                        outcome.Error += $" This usually means a referenced resource (closing date, delivery terms, country code) does not exist for customer '{lookupNumber}'.";
                }

                return outcome;
            }

            // The number Fortnox returns wins over the mapped one, and is cached with the
            // signature just used.
            outcome.CustomerNumber = createResponse.Data?.CustomerNumber ?? lookupNumber;
            await _staticCacheManager.SetAsync(outcome.CacheKey, outcome.CustomerNumber + "|" + signature);

            await _logService.LogAsync(settings, order.StoreId, FortnoxLogType.Customer, FortnoxLogLevel.Success, $"TEST: Customer '{outcome.CustomerNumber}' ({prepared.Name}, VAT type {prepared.VATType}) created for order '{order.CustomOrderNumber}'", createResponse.FormatDetails(), orderId: order.Id);
            return outcome;
        }

        // Customer exists in Fortnox. The remaining fields are not guaranteed to match the order on a reused customer,
        // so they are reconciled as per-customer settings: only diverging fields are updated, and the disparity logged.
        outcome.CustomerNumber = existing.CustomerNumber ?? lookupNumber;
        // VAT type is always compared; the VAT number only when the order supplies one, against
        // the normalized Fortnox value; the type only when the draft requires per-customer
        // handling.
        var vatTypeDiffers = !string.Equals(existing.VATType, prepared.VATType, StringComparison.InvariantCultureIgnoreCase);
        var vatNumberDiffers = !string.IsNullOrEmpty(prepared.VATNumber) && !string.Equals(FortnoxInvoiceBuilder.NormalizeVatNumber(existing.VATNumber), prepared.VATNumber, StringComparison.InvariantCultureIgnoreCase);
        var typeDiffers = draft.RequiresPerCustomer && !string.Equals(existing.Type, prepared.Type, StringComparison.InvariantCultureIgnoreCase);
        if (vatTypeDiffers || vatNumberDiffers || typeDiffers)
        {
            // The update carries only the differing fields and leaves the others null.
            var adjustment = new FortnoxCustomer
            {
                VATType = vatTypeDiffers ? prepared.VATType : null,
                VATNumber = vatNumberDiffers ? prepared.VATNumber : null,
                Type = typeDiffers ? prepared.Type : null,
            };
            var updateResponse = await _fortnoxHttpClient.UpdateCustomerAsync(connection, outcome.CustomerNumber, adjustment);
            if (!updateResponse.IsSuccess)
            {
                outcome.Fail(updateResponse, $"Updating Fortnox customer '{outcome.CustomerNumber}': {updateResponse.Error}");
                // On a failed update the number is cleared and nothing is cached, so the order is
                // not invoiced to a customer that still disagrees.
                outcome.CustomerNumber = null;
                return outcome;
            }

            // The log line lists each changed field as old -> new, dropping the unchanged ones.
            var parts = new[]
            {
                vatTypeDiffers ? $"VAT type {existing.VATType} -> {prepared.VATType}" : null,
                vatNumberDiffers ? $"VAT number {existing.VATNumber} -> {prepared.VATNumber}" : null,
                typeDiffers ? $"type {existing.Type} -> {prepared.Type}" : null,
            }.Where(part => part != null);

            var message = $"TEST: Customer '{outcome.CustomerNumber}' updated to match order '{order.CustomOrderNumber}' (" + string.Join(", ", parts) + ") (reused despite disparity).";
            warnings.Add(message);
            await _logService.LogAsync(settings, order.StoreId, FortnoxLogType.Customer, FortnoxLogLevel.Warning, message, updateResponse.FormatDetails(), orderId: order.Id);
        }

        // The cache is written both after an update and when nothing differed, so the next order
        // with the same fields skips the remote calls.
        await _staticCacheManager.SetAsync(outcome.CacheKey, outcome.CustomerNumber + "|" + signature);
        return outcome;
    }

    /// <summary>
    /// Resolves article numbers against Fortnox. In MatchAndCreate mode a missing article is created
    /// from the order line metadata.
    /// </summary>
    protected virtual async Task ResolveArticlesAsync(FortnoxInvoiceDraft draft, FortnoxIntegrationSettings settings, FortnoxConnection connection, Order order)
    {
        // CustomLines mode or a draft with no candidates needs no article lookups.
        if (settings.ItemSyncMode == ItemSyncMode.CustomLines || !draft.ArticleCandidates.Any())
            return;

        // Candidates are grouped ignoring case, so "ab-1" and "AB-1" share one lookup; the first
        // candidate supplies the data if the article must be created.
        foreach (var group in draft.ArticleCandidates.GroupBy(candidate => candidate.ArticleNumber, StringComparer.InvariantCultureIgnoreCase))
        {
            var candidate = group.First();
            // The cache key lowercases the article number, matching the case-insensitive grouping.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(FortnoxCacheKeys.ArticleNumberCacheKey, connection.DatabaseNumber, group.Key.ToLowerInvariant());

            var cachedArticleNumber = await _staticCacheManager.GetAsync<string>(cacheKey);
            string articleNumber;
            if (!string.IsNullOrEmpty(cachedArticleNumber))
            {
                articleNumber = cachedArticleNumber;
            }
            else
            {
                // A found article keeps Fortnox's own number, falling back to the key when none is
                // returned.
                var existingResponse = await _fortnoxHttpClient.GetArticleAsync(connection, group.Key);
                if (existingResponse.IsSuccess && existingResponse.Data != null)
                {
                    articleNumber = existingResponse.Data.ArticleNumber ?? group.Key;
                }
                else if (!existingResponse.IsNotFound)
                {
                    // Any lookup error other than not found adds a warning and leaves the group's
                    // rows unchanged.
                    draft.Warnings.Add($"Fortnox article '{group.Key}' could not be checked: {existingResponse.Error}");
                    continue;
                }
                else if (settings.ItemSyncMode == ItemSyncMode.MatchAndCreate)
                {
                    // Creation happens only in MatchAndCreate mode, from the first candidate's
                    // description, type, unit, VAT, price and EAN, flagged as a webshop article.
                    var createResponse = await _fortnoxHttpClient.CreateArticleAsync(connection, new FortnoxArticle
                    {
                        ArticleNumber = group.Key,
                        Description = candidate.Description,
                        Type = candidate.Type,
                        Unit = candidate.Unit,
                        VAT = candidate.Vat,
                        SalesPrice = candidate.SalesPrice,
                        EAN = candidate.Ean,
                        WebshopArticle = true,
                    });

                    if (!createResponse.IsSuccess)
                    {
                        // A failed creation is warned and logged, and the rows keep their article
                        // number unset by this method.
                        draft.Warnings.Add($"Fortnox article '{group.Key}' could not be created: {createResponse.Error}");
                        await _logService.LogAsync(settings, order.StoreId, FortnoxLogType.Article, FortnoxLogLevel.Warning, $"TEST: Article '{group.Key}' could not be created for order '{order.CustomOrderNumber}': {createResponse.Error}", createResponse.FormatDetails(), orderId: order.Id, sku: group.Key);
                        continue;
                    }

                    articleNumber = createResponse.Data?.ArticleNumber ?? group.Key;
                    await _logService.LogAsync(settings, order.StoreId, FortnoxLogType.Article, FortnoxLogLevel.Success, $"TEST: Article '{articleNumber}' created for order '{order.CustomOrderNumber}'", createResponse.FormatDetails(), orderId: order.Id, sku: group.Key);
                }
                else
                {
                    // In match-only mode a missing article can't be created, so the rows are left
                    // as they are.
                    draft.Warnings.Add($"Fortnox article '{group.Key}' wasn't found in Fortnox and Item Sync Mode is 'Match only' (no fallback possible).");
                    continue;
                }

                // Only resolved numbers are cached; groups that failed or were skipped are looked
                // up again on the next order.
                await _staticCacheManager.SetAsync(cacheKey, articleNumber);
            }

            // Every row in the group gets the same resolved number, whatever case its candidate
            // used.
            foreach (var candidateEntry in group)
                candidateEntry.Row.ArticleNumber = articleNumber;
        }
    }
}
