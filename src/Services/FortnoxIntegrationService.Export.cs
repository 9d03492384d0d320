/*
 * Exports one order sync record to Fortnox and settles its outcome through three helpers: skip,
 * postpone or fail. ExportRecordAsync returns early when the record is already exported or already
 * holds a document. Otherwise it checks blockers, the store, the configuration and the order
 * scope. When an earlier attempt or an unfinished create call exists, it first looks for a
 * document made before, so it does not create a second one. Only then does it build a draft,
 * resolve the customer and articles, mark the record uncertain and save it, and call the
 * create-order or create-invoice endpoint. The helpers save the record through _orderSyncService
 * and return a FortnoxUploadResult, where StopRun asks the caller to halt the run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService
{
    /// <summary>
    /// Marks the record as skipped and logs the reason.
    /// </summary>
    protected virtual async Task<FortnoxUploadResult> SkipRecordAsync(FortnoxOrderSync record, Order order, FortnoxIntegrationSettings settings, string reason)
    {
        // Skipping is final: NextAttemptOnUtc is cleared so no retry is scheduled, and the result
        // below is non-retryable.
        record.Status = FortnoxSyncStatus.Skipped;
        // The stored error is capped at 4000 characters, while the log and the result keep the
        // full reason.
        record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.OrderUpload, FortnoxLogLevel.Warning,
            $"{T("Plugins.MelveVo.FortnoxIntegration.LogSkipped")} " + GetOrderNumber(order, record) + $": {reason}", orderId: record.OrderId);

        return new FortnoxUploadResult
        {
            Outcome = FortnoxUploadResult.UploadOutcome.Skipped,
            ErrorMessage = reason,
            Retryable = false
        };
    }

    /// <summary>
    /// Stops the run for a transient problem and schedules the record for a later attempt.
    /// </summary>
    /// <remarks>
    /// Unlike the ordinary failure path this counts no attempt and adds no order note,
    /// and NextAttemptOnUtc comes from the postpone time rather than the retry backoff.
    /// </remarks>
    protected virtual async Task<FortnoxUploadResult> PostponeAsync(FortnoxOrderSync record, Order order, FortnoxIntegrationSettings settings, string error, DateTime? retryAtUtc)
    {
        // Status and Attempts are left untouched here, so a postponed record does not use up its
        // allowed attempts.
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // retryAtUtc may be null; GetPostponeUntilUtc then decides the time on its own.
        record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, FortnoxLogType.General, FortnoxLogLevel.Error,
            $"{T("Plugins.MelveVo.FortnoxIntegration.LogPostponed")} {error} {T("Plugins.MelveVo.FortnoxIntegration.Order").Text}: {GetOrderNumber(order, record)}. " +
            $"{T("Plugins.MelveVo.FortnoxIntegration.RetryScheduled")}: {record.NextAttemptOnUtc:yyyy-MM-dd HH:mm}.", orderId: record.OrderId);

        // StopRun tells the caller to end the current run instead of moving on to the next record.
        return new FortnoxUploadResult
        {
            Outcome = FortnoxUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            StopRun = true
        };
    }

    /// <summary>
    /// Records a failed attempt, logs it and adds a note to the order.
    /// </summary>
    protected virtual async Task<FortnoxUploadResult> FailUploadAsync(FortnoxOrderSync record, Order order, FortnoxIntegrationSettings settings,
        string error, string details, FortnoxLogType logType, bool retryable, string sku = null)
    {
        // A blank error is replaced so that the log line and the order note never show an empty
        // reason.
        if (string.IsNullOrWhiteSpace(error))
            error = T("Plugins.MelveVo.FortnoxIntegration.UnknownError").Text;

        // Clamped to at least 1, so a zero or negative setting still prints as "n/1" rather than
        // "n/0".
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        // Its result alone chooses between Abandoned and Failed. record.Attempts and
        // NextAttemptOnUtc are read after this call for the log and note text.
        var abandoned = RegisterFailedAttempt(record, settings, error, retryable);
        record.Status = abandoned ? FortnoxSyncStatus.Abandoned : FortnoxSyncStatus.Failed;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, logType, FortnoxLogLevel.Error,
            $"{T("Plugins.MelveVo.FortnoxIntegration.Order")} {GetOrderNumber(order, record)} — " +
            $"{T("Plugins.MelveVo.FortnoxIntegration.LogAttempt")} {record.Attempts}/{maxAttempts}: {error}",
            details, record.OrderId, sku);

        // The note ends with the scheduled retry time, or with the abandoned text once no retry
        // remains.
        await AddOrderNoteAsync(record.OrderId,
            $"Fortnox: {T("Plugins.MelveVo.FortnoxIntegration.LogAttempt")} {record.Attempts}/{maxAttempts}: {error}" +
            (abandoned ? $" {T("Plugins.MelveVo.FortnoxIntegration.RetryAbandoned")}" : $" {T("Plugins.MelveVo.FortnoxIntegration.RetryScheduled")}: {record.NextAttemptOnUtc:yyyy-MM-dd HH:mm}."));

        return new FortnoxUploadResult
        {
            Outcome = FortnoxUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = logType,
            Retryable = retryable,
            Sku = sku
        };
    }

    /// <summary>
    /// Exports the order of a sync record to Fortnox as an order or an invoice.
    /// </summary>
    protected virtual async Task<FortnoxUploadResult> ExportRecordAsync(FortnoxOrderSync record, Order order, FortnoxIntegrationSettings settings,
        UploadSource source, Store store = null, FortnoxConnection connection = null)
    {
        // Already exported records return their stored result with no write and no API call.
        if (record.IsExported())
            return GetExistingResult(record);

        // The caller may pass the order. Otherwise it is loaded here and can still be null if it
        // no longer exists.
        order ??= await _orderService.GetOrderByIdAsync(record.OrderId);

        // A record that holds a document but is not yet counted as exported is set to Uploaded
        // without calling Fortnox.
        if (order != null && record.HasDocument())
        {
            record.Status = FortnoxSyncStatus.Uploaded;
            record.LastError = null;
            record.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);
            return GetExistingResult(record);
        }

        var blocker = GetExportBlocker(order, settings, source);
        // The record is skipped at once only when the order is missing or no create call is
        // awaiting checking. With UncertainSinceUtc set, the skip waits until the lookup below
        // finds no document.
        if (blocker != null && (order == null || record.UncertainSinceUtc == null))
            return await SkipRecordAsync(record, order, settings, blocker);

        store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
        if (store == null)
            return await FailUploadAsync(record, order, settings, $"{T("Plugins.MelveVo.FortnoxIntegration.StoreNotFound")} {order.CustomOrderNumber} ({order.StoreId}).", null, FortnoxLogType.OrderUpload, false);

        if (!IsEnabledAndConfigured(settings))
            return await SkipRecordAsync(record, order, settings, $"{T("Plugins.MelveVo.FortnoxIntegration.CancelNotConfigured")}.");

        // A connection passed in by the caller is reused; otherwise one is created for the order's
        // store.
        connection ??= await CreateConnectionAsync(settings, order.StoreId);
        // LastSource is not saved here; it is stored by whichever UpdateAsync runs next on this
        // record.
        record.LastSource = source;

        // The check runs only for order documents and only when GrantedScopes is known; an empty
        // scope list does not block the export.
        if (settings.DocumentType == DocumentType.Order && !string.IsNullOrWhiteSpace(settings.GrantedScopes) &&
            !FortnoxHttpClient.HasScope(settings.GrantedScopes, FortnoxScopes.Order))
        {
            var notGranted = await _localizationService.GetResourceAsync("Plugins.MelveVo.FortnoxIntegration.ScopeNotGranted");
            return await FailUploadAsync(record, order, settings, notGranted, null, FortnoxLogType.Connection, false);
        }

        // An earlier attempt may already have created the document; look it up before creating another.
        if (record.UncertainSinceUtc != null || record.Attempts > 0)
        {
            var lookup = await FindCreatedDocumentAsync(record, settings, connection);
            // A connection problem during the lookup postpones the record instead of counting a
            // failed attempt.
            if (lookup.StopRun)
                return await PostponeAsync(record, order, settings, lookup.Error, lookup.RetryAtUtc);

            // Any other lookup error counts as a retryable failure, because creating now could
            // duplicate an existing document.
            if (!string.IsNullOrEmpty(lookup.Error))
                return await FailUploadAsync(record, order, settings, $"{T("Plugins.MelveVo.FortnoxIntegration.ReconcileFailed")} {order.CustomOrderNumber}: {lookup.Error}", lookup.Details, FortnoxLogType.OrderUpload, true);

            // A found document completes the upload with no draft, using the document from the
            // lookup.
            if (lookup.Found)
                return await CompleteUploadAsync(record, null, lookup, connection, true, order, settings, lookup.Details);
        }

        // A blocked order is skipped once no earlier document was found.
        if (blocker != null)
        {
            // Clearing the mark records that no earlier document exists; SkipRecordAsync then
            // saves it.
            record.UncertainSinceUtc = null;
            return await SkipRecordAsync(record, order, settings, blocker);
        }

        var draft = await _invoiceBuilder.BuildAsync(order, settings, store);
        if (!string.IsNullOrEmpty(draft.Error))
            return await FailUploadAsync(record, order, settings, draft.Error, null, draft.FailedStep, draft.Retryable, draft.Sku);

        // Warnings from resolving the customer are carried over to the draft.
        var customerWarnings = new List<string>();
        // The collective customer is used unless the draft needs a customer of its own. Only the
        // per-customer path collects warnings.
        var customer = settings.CustomerMode == CustomerMode.CollectiveCustomer && !draft.RequiresPerCustomer
            ? await ResolveCollectiveCustomerAsync(order, settings, connection, draft)
            : await ResolvePerCustomerAsync(order, settings, connection, draft, customerWarnings);

        if (customer.StopRun)
            return await PostponeAsync(record, order, settings, customer.Error, customer.RetryAtUtc);

        // Without a customer number the document cannot be created, so this fails with the retry
        // flag from the customer result.
        if (string.IsNullOrWhiteSpace(customer.CustomerNumber))
            return await FailUploadAsync(record, order, settings, $"{T("Plugins.MelveVo.FortnoxIntegration.CustomerCreateFailed")} {customer.Error}",
                customer.Details, FortnoxLogType.Customer, customer.Retryable);

        draft.SetCustomerNumber(customer.CustomerNumber);

        foreach (var warning in customerWarnings)
            draft.Warnings.Add(warning);

        await ResolveArticlesAsync(draft, settings, connection, order);

        // The mark is saved before the create call. If the process stops during the call, the next
        // attempt takes the lookup path instead of creating a duplicate.
        record.UncertainSinceUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateAsync(record);

        DocumentLookup created = null;
        string details;
        bool uncertain, connectionProblem, validation;
        string error;
        DateTime? retryAfter;
        int errorCode;

        // The draft carries either an order or an invoice, and an order takes precedence. Both
        // branches fill the same locals.
        if (draft.Order != null)
        {
            var result = await _fortnoxHttpClient.CreateOrderAsync(connection, draft.Order);
            details = result.FormatDetails();
            // A success counts as created only when it returns a document number.
            if (result.IsSuccess && !string.IsNullOrWhiteSpace(result.Data?.DocumentNumber))
                created = new DocumentLookup { Order = result.Data };
            // A success without a document number is treated as uncertain, since Fortnox may still
            // have created the document.
            uncertain = result.IsUncertain || result.IsSuccess;
            connectionProblem = result.IsConnectionProblem;
            validation = result.IsValidationError;
            error = result.Error;
            retryAfter = result.RetryAtUtc;
            errorCode = result.ErrorCode;
        }
        else
        {
            var result = await _fortnoxHttpClient.CreateInvoiceAsync(connection, draft.Invoice);
            details = result.FormatDetails();
            if (result.IsSuccess && !string.IsNullOrWhiteSpace(result.Data?.DocumentNumber))
                created = new DocumentLookup { Invoice = result.Data };
            uncertain = result.IsUncertain || result.IsSuccess;
            connectionProblem = result.IsConnectionProblem;
            validation = result.IsValidationError;
            error = result.Error;
            retryAfter = result.RetryAtUtc;
            errorCode = result.ErrorCode;
        }

        if (created != null)
            return await CompleteUploadAsync(record, draft, created, connection, false, order, settings, details);

        // After a clear failure the mark is dropped, so on retry only Attempts decides whether the
        // lookup runs.
        if (!uncertain)
            record.UncertainSinceUtc = null;

        // A connection problem stops the run, and the uncertainty mark is kept for the next
        // attempt.
        if (connectionProblem)
            return await PostponeAsync(record, order, settings, error, retryAfter);

        // A customer number Fortnox rejects is dropped from the cache.
        if (validation && customer.CacheKey != null)
            await _staticCacheManager.RemoveAsync(customer.CacheKey);

        // A missing error gets a default text. For example, an uncertain success without a number
        // reads as ExportUncertain, followed by the hint below.
        if (error == null)
            error = uncertain ? T("Plugins.MelveVo.FortnoxIntegration.ExportUncertain").Text : T("Plugins.MelveVo.FortnoxIntegration.ExportFailed").Text;

        if (uncertain)
            error += $" {T("Plugins.MelveVo.FortnoxIntegration.ExportUncertainHint")}";

        // The validation hint is added only for a validation error with a positive code whose
        // message contains the localized phrase, compared without regard to case.
        if (validation && errorCode > 0 && error.Contains(T("Plugins.MelveVo.FortnoxIntegration.ExportMaySucceed").Text, StringComparison.InvariantCultureIgnoreCase))
            error += $" {T("Plugins.MelveVo.FortnoxIntegration.ExportValidationHint")}";

        // Every remaining failure is logged as retryable under OrderUpload.
        return await FailUploadAsync(record, order, settings, error, details, FortnoxLogType.OrderUpload, true);
    }

    /// <summary>
    /// Gets the localized text of a resource key
    /// </summary>
    protected LocalizedText T(string resourceKey)
    {
        // Waits on the async resource lookup so the text can be used directly inside interpolated
        // strings.
        return new LocalizedText(_localizationService.GetResourceAsync(resourceKey).GetAwaiter().GetResult());
    }

    /// <summary>
    /// A localized text; it reads as its text
    /// </summary>
    protected record LocalizedText(string Text)
    {
        /// <summary>
        /// Because ToString returns Text, "{T(key)}" in an interpolated string prints the resource
        /// text itself.
        /// </summary>
        public override string ToString() => Text;
    }
}
