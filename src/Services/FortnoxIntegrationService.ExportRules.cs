/*
 * Decides whether an order may be exported, records failed upload attempts with a retry delay,
 * builds fixed upload results, and finds or creates the shared collective Fortnox customer for an
 * order's VAT type and country. GetExportBlocker returns a reason string, or null when export may
 * go ahead, and the queueing code uses it as well. RegisterFailedAttempt only changes the sync
 * record in memory, so callers must persist it. ResolveCollectiveCustomerAsync checks the static
 * cache before calling the Fortnox API and caches any customer number it finds or creates.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Data;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Implements the Fortnox order/invoice integration
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _orderLocks = new();

    /// <summary>
    /// Gets the export blocker
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Integration settings</param>
    /// <param name="source">Source</param>
    /// <returns>Blocker</returns>
    protected static string? GetExportBlocker(Order? order, FortnoxIntegrationSettings settings, UploadSource source)
    {
        // These four checks apply to every source, so even a manual or bulk upload of a deleted,
        // cancelled, refunded or voided order is blocked.
        if (order is null || order.Deleted)
            return "Order not found.";

        if (order.OrderStatus == OrderStatus.Cancelled)
            return $"Order {order.CustomOrderNumber} has been cancelled.";

        if (order.PaymentStatus == PaymentStatus.Refunded)
            return $"Order {order.CustomOrderNumber} has been refunded.";

        if (order.PaymentStatus == PaymentStatus.Voided)
            return $"Order {order.CustomOrderNumber} has been voided.";

        // Manual and bulk uploads skip the remaining rules: payment method exclusions, the
        // zero-total rule and the export trigger.
        if (source == UploadSource.Manual || source == UploadSource.Bulk)
            return null;

        // A null setting becomes an empty list; empty items and surrounding spaces are dropped, so
        // "A, ,B" yields A and B.
        var excludedMethods = (settings.ExcludedPaymentMethods ?? string.Empty)
            .Split(FortnoxIntegrationDefaults.ExcludedPaymentMethodsSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Orders without a payment method are never treated as excluded, and the match ignores
        // case.
        if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName) &&
            excludedMethods.Contains(order.PaymentMethodSystemName, StringComparer.InvariantCultureIgnoreCase))
        {
            return $"The payment method of the order is excluded ({order.PaymentMethodSystemName}).";
        }

        // The check uses an exact decimal comparison, so a total of 0.01 is still exported.
        if (settings.SkipZeroTotalOrders && order.OrderTotal == decimal.Zero)
            return "The order total is 0 and zero-total orders are skipped.";

        // Only the configured trigger's condition is checked; any other trigger value, such as
        // Manual, adds no further blocker.
        return settings.ExportTrigger switch
        {
            ExportTrigger.OrderPaid when !FortnoxInvoiceBuilder.IsPaid(order) =>
                $"Order {order.CustomOrderNumber} is not paid yet ({order.PaymentStatus}).",
            ExportTrigger.OrderShipped when !IsShipped(order) =>
                $"Order {order.CustomOrderNumber} has not been shipped yet ({order.ShippingStatus}).",
            ExportTrigger.OrderCompleted when order.OrderStatus != OrderStatus.Complete =>
                $"Order {order.CustomOrderNumber} is not completed yet ({order.OrderStatus}).",
            _ => null
        };
    }

    /// <summary>
    /// Registers a failed attempt
    /// </summary>
    /// <param name="record">Sync record</param>
    /// <param name="settings">Integration settings</param>
    /// <param name="error">Error message</param>
    /// <param name="retryable">Mark whether the failure is retryable</param>
    /// <returns>True when uploading has been finished, false otherwise</returns>
    protected static bool RegisterFailedAttempt(FortnoxOrderSync record, FortnoxIntegrationSettings settings, string error, bool retryable)
    {
        // A MaxUploadAttempts of zero or less still allows one attempt.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        record.Attempts++;
        // Long error texts are shortened to 4000 characters.
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        // Setting NextAttemptOnUtc to null ends the retries. For example, with MaxUploadAttempts
        // 3, the third failure lands here, while a non-retryable failure stops after the first
        // attempt.
        if (!retryable || record.Attempts >= maxAttempts)
        {
            record.NextAttemptOnUtc = null;
            return true;
        }

        var delays = FortnoxIntegrationDefaults.RetryDelays;
        // Attempt n waits delays[n-1]. Once attempts exceed the table length, the last delay
        // repeats: with three delays, attempts 3, 4 and 5 all use delays[2].
        record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);
        return false;
    }

    /// <summary>
    /// Builds the result of an already uploaded order
    /// </summary>
    /// <param name="record">Sync record</param>
    /// <returns>Upload result</returns>
    protected static FortnoxUploadResult GetExistingResult(FortnoxOrderSync record)
    {
        // Echoes the invoice data already stored on the record, so an order that is already
        // uploaded is reported without calling Fortnox again.
        return new FortnoxUploadResult
        {
            Outcome = FortnoxUploadResult.UploadOutcome.AlreadyUploaded,
            InvoiceNumber = record.InvoiceNumber,
            FortnoxOrderNumber = record.FortnoxOrderNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            CustomerNumber = record.CustomerNumber
        };
    }

    /// <summary>
    /// Builds an error result
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>Upload result</returns>
    protected static FortnoxUploadResult ErrorResult(string message)
    {
        // Marked non-retryable, so callers treat the message as final for this attempt.
        return new FortnoxUploadResult
        {
            Outcome = FortnoxUploadResult.UploadOutcome.Failed,
            ErrorMessage = message,
            Retryable = false
        };
    }

    /// <summary>
    /// Returns a CustomerOutcome that holds either a customer number or an error with a retry flag.
    /// Candidates are tried in order: an existing customer is used only if its VAT type matches, a
    /// missing one is created, and any other lookup failure ends the search.
    /// </summary>
    protected virtual async Task<CustomerOutcome> ResolveCollectiveCustomerAsync(Order order, FortnoxIntegrationSettings settings, FortnoxConnection connection, FortnoxInvoiceDraft draft)
    {
        // The key combines the company database number with the lowercased VAT type and country,
        // so each company keeps its own collective customer per combination.
        var outcome = new CustomerOutcome
        {
            CacheKey = _staticCacheManager.PrepareKeyForDefaultCache(FortnoxCacheKeys.CustomerNumberCacheKey, connection.DatabaseNumber, $"{draft.VatType}-{draft.CountryCode}".ToLowerInvariant())
        };

        // A cached number is returned without checking that the customer still exists in Fortnox.
        var cached = await _staticCacheManager.GetAsync<string>(outcome.CacheKey);
        if (!string.IsNullOrEmpty(cached))
        {
            outcome.CustomerNumber = cached;
            return outcome;
        }

        // A blank prefix falls back to the default prefix; a configured prefix is trimmed.
        var prefix = string.IsNullOrWhiteSpace(settings.CollectiveCustomerNumberPrefix) ? FortnoxIntegrationDefaults.DefaultCollectiveCustomerNumberPrefix : settings.CollectiveCustomerNumberPrefix.Trim();
        // Two candidates, uppercased: prefix-country, then prefix-country-VATtype. For example,
        // prefix "web", country SE and VAT type X give "WEB-SE" and then "WEB-SE-X".
        var numbers = new[] { $"{prefix}-{draft.CountryCode}", $"{prefix}-{draft.CountryCode}-{draft.VatType}" }
            .Select(number => number.ToUpperInvariant()).ToList();

        foreach (var number in numbers)
        {
            // The length is checked before any API call. An over-long candidate ends the search
            // with a non-retryable error, even if a later candidate would fit.
            if (number.Length > FortnoxIntegrationDefaults.MaxCustomerNumberLength)
            {
                outcome.Error = $"The collective customer number '{number}' is too long (max. {FortnoxIntegrationDefaults.MaxCustomerNumberLength} characters).";
                outcome.Retryable = false;
                return outcome;
            }

            var existing = await _fortnoxHttpClient.GetCustomerAsync(connection, number);
            // A customer whose VAT type differs moves the loop on to the next candidate, so the
            // VAT-specific number is tried when the shorter one belongs to another VAT type.
            if (existing.IsSuccess && existing.Data != null)
            {
                // Use an existing customer only when its VAT type matches
                if (!string.Equals(existing.Data.VATType, draft.VatType, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                outcome.CustomerNumber = existing.Data.CustomerNumber ?? number;
                await _staticCacheManager.SetAsync(outcome.CacheKey, outcome.CustomerNumber);
                return outcome;
            }

            // Only a not-found response leads to creation; errors such as connection failures stop
            // here through Fail.
            if (!existing.IsNotFound)
                return outcome.Fail(existing, $"Checking the customer '{number}' failed: {existing.Error}");

            // The order's customer data is built into a customer record, and then the candidate
            // number overrides its customer number.
            var customer = await _invoiceBuilder.PrepareCustomerAsync(order, settings, draft, true);
            customer.CustomerNumber = number;

            var response = await _fortnoxHttpClient.CreateCustomerAsync(connection, customer);
            if (!response.IsSuccess)
            {
                outcome.Fail(response, $"Creating the customer '{number}' failed: {response.Error}");
                // Validation errors are final; other creation failures may be retried.
                outcome.Retryable = !response.IsValidationError;
                return outcome;
            }

            outcome.CustomerNumber = response.Data?.CustomerNumber ?? number;
            await _staticCacheManager.SetAsync(outcome.CacheKey, outcome.CustomerNumber);

            await _logService.LogAsync(settings, order.StoreId, FortnoxLogType.Customer, FortnoxLogLevel.Success,
                $"The collective customer '{outcome.CustomerNumber}' ({draft.VatType}, {draft.CountryCode}) has been created for the order {order.CustomOrderNumber}",
                response.FormatDetails(), order.Id);

            return outcome;
        }

        // Reached only when both candidates exist with a different VAT type.
        outcome.Error = $"The collective customers '{string.Join("', '", numbers)}' having the {draft.VatType} VAT type could not be identified.";
        outcome.Retryable = false;
        return outcome;
    }
}
