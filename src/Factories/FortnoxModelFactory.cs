/*
 * Turns order and refund sync records into admin view models. Enum states become localized text,
 * nullable UTC timestamps become the current user's time, and amounts become invariant-culture
 * text with a currency code. Callers supply what a record does not hold: the order, the store
 * name, the refunds, and whether sending is allowed. The factory itself makes no lookups beyond
 * localization and time conversion.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using Nop.Core.Domain.Orders;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Factories;

/// <summary>
/// Prepares the admin models of the sync records: the order block and the State page's rows
/// </summary>
public class FortnoxModelFactory
{
    #region Fields

    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;

    #endregion

    #region Ctor

    public FortnoxModelFactory(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// A missing time stays null. A present time is taken as UTC and converted to the user's time
    /// zone.
    /// </summary>
    private async Task<DateTime?> ToUserTimeAsync(DateTime? utc)
    {
        return utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;
    }

    /// <summary>
    /// The amount always has two decimals, a dot and no thousands separator, followed by the
    /// currency code, or the home currency when the code is null or empty: 1234.5 with "EUR" gives
    /// "1234.50 EUR".
    /// </summary>
    private static string FormatAmount(decimal amount, string currencyCode)
    {
        return $"{amount.ToString("0.00", CultureInfo.InvariantCulture)} {(string.IsNullOrEmpty(currencyCode) ? FortnoxIntegrationDefaults.HomeCurrency : currencyCode)}";
    }

    #endregion

    #region Methods

    /// <summary>
    /// Prepares the model of an order's sync record; the refunds give its summary (their rows are added by the caller)
    /// </summary>
    public virtual async Task<FortnoxOrderSyncModel> PrepareSyncModelAsync(FortnoxOrderSync record, Order order, string storeName, IList<FortnoxRefundSync> refunds)
    {
        // InvoiceTotal, OpenInFortnoxUrl, HasDocument and HasPdf all follow HasDocument(), and the
        // link is the app's base URL, not a per-document one. UpdatedOn is the latest of four
        // timestamps: Max over nullable dates skips nulls, and if all four are null the result is
        // null and becomes DateTime.MinValue through ?? default. RefundsSummary shows the count
        // and the sum, so two refunds of 100 and 50.5 on an SEK record give "2: 150.50 SEK". With
        // no refunds it is empty. A null order shows the order id as its number.
        return new FortnoxOrderSyncModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? record.OrderId.ToString(CultureInfo.InvariantCulture),
            StoreName = storeName,
            StatusId = record.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(record.Status),
            DocumentTypeId = (int)record.DocumentType,
            DocumentType = await _localizationService.GetLocalizedEnumAsync(record.DocumentType),
            PaymentStatusId = (int)record.PaymentStatus,
            PaymentStatus = await _localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
            PaymentSyncStatusId = record.PaymentSyncStatusId,
            PaymentSyncStatus = await _localizationService.GetLocalizedEnumAsync(record.PaymentSyncStatus),
            DocumentStatusId = record.DocumentStatusId,
            DocumentStatus = await _localizationService.GetLocalizedEnumAsync(record.DocumentStatus),
            InvoiceNumber = record.InvoiceNumber,
            FortnoxOrderNumber = record.FortnoxOrderNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.HasDocument() ? FormatAmount(record.InvoiceTotal, record.CurrencyCode) : null,
            VatType = record.VatType,
            CustomerNumber = record.CustomerNumber,
            Ocr = record.Ocr,
            IsBooked = record.IsBooked,
            LastSource = await _localizationService.GetLocalizedEnumAsync(record.LastSource),
            Attempts = record.Attempts,
            LastError = record.LastError,
            NextAttemptOn = await ToUserTimeAsync(record.NextAttemptOnUtc),
            UploadedOn = await ToUserTimeAsync(record.UploadedOnUtc),
            PaidOn = await ToUserTimeAsync(record.PaidOnUtc),
            MarkedPaidOn = await ToUserTimeAsync(record.MarkedPaidOnUtc),
            PaymentNumber = record.PaymentNumber,
            PaymentLastError = record.PaymentLastError,
            PaymentNextAttemptOn = await ToUserTimeAsync(record.PaymentNextAttemptOnUtc),
            PaymentRegisteredOn = await ToUserTimeAsync(record.PaymentRegisteredOnUtc),
            DocumentSentOn = await ToUserTimeAsync(record.DocumentSentOnUtc),
            UpdatedOn = await ToUserTimeAsync(new[] { record.UploadedOnUtc, record.DocumentSentOnUtc, record.PaymentRegisteredOnUtc, record.MarkedPaidOnUtc }.Max()) ?? default,
            RefundsSummary = refunds.Any()
                ? $"{refunds.Count}: {FormatAmount(refunds.Sum(refund => refund.Amount), record.CurrencyCode)}"
                : string.Empty,
            OpenInFortnoxUrl = record.HasDocument() ? FortnoxIntegrationDefaults.AppBaseUrl : null,
            HasDocument = record.HasDocument(),
            HasPdf = record.HasDocument()
        };
    }

    /// <summary>
    /// Prepares the model of a refund's sync record
    /// </summary>
    /// <param name="refund">Refund sync record</param>
    /// <param name="canSend">Whether the user may send the refund to Fortnox</param>
    public virtual async Task<FortnoxRefundModel> PrepareRefundModelAsync(FortnoxRefundSync refund, bool canSend)
    {
        // Amount is formatted with a null currency, so it always carries the home currency code.
        // CompletedOn is shown only for a Created refund and uses its UpdatedOnUtc, while
        // CreatedOn is not nullable and is converted directly. IsCancelled covers both
        // cancellation methods, and HasPdf depends only on a credit invoice number being present.
        return new FortnoxRefundModel
        {
            Id = refund.Id,
            RefundType = await _localizationService.GetLocalizedEnumAsync(refund.RefundType),
            StatusId = refund.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(refund.Status),
            RefundMethod = await _localizationService.GetLocalizedEnumAsync(refund.RefundMethod),
            Amount = FormatAmount(refund.Amount, null),
            CreditInvoiceNumber = refund.CreditInvoiceNumber,
            CreditInvoiceStatus = refund.CreditInvoiceStatus,
            IsBooked = refund.IsBooked,
            IsCancelled = refund.RefundMethod is FortnoxRefundMethod.InvoiceCancelled or FortnoxRefundMethod.OrderCancelled,
            RefundPaymentNumber = refund.RefundPaymentNumber,
            HasPdf = !string.IsNullOrWhiteSpace(refund.CreditInvoiceNumber),
            Attempts = refund.Attempts,
            LastError = refund.LastError,
            NextAttemptOn = await ToUserTimeAsync(refund.NextAttemptOnUtc),
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(refund.CreatedOnUtc, DateTimeKind.Utc),
            CompletedOn = refund.Status == FortnoxRefundStatus.Created ? await ToUserTimeAsync(refund.UpdatedOnUtc) : null,
            //a created credit invoice is not sent again (SendRefundManuallyAsync refuses it)
            CanSend = canSend && refund.Status != FortnoxRefundStatus.Created
        };
    }

    #endregion
}
