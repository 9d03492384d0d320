/*
 * Registers a refund in Fortnox as a negative payment against the refund's credit invoice,
 * optionally bookkeeps it, and logs the result. It returns null when no payment was needed or
 * every step succeeded. Otherwise it returns a message, or a localization resource key when no
 * mode of payment is configured. The payment number is saved on the refund before bookkeeping is
 * tried, so a failed bookkeeping step does not lead to a second payment on a later call.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService
{
    public async Task<string?> RegisterRefundPaymentIfNeededAsync(
        FortnoxIntegrationSettings settings,
        FortnoxConnection connection,
        FortnoxRefundSync refund,
        decimal amount,
        FortnoxOrderSync record,
        Nop.Core.Domain.Orders.Order? order)
    {
        // Nothing is done unless payment registration is enabled, this refund has no payment
        // number yet, the amount is positive, and the original order's payment was registered or
        // is marked paid.
        if (!settings.RegisterPayments ||
            !string.IsNullOrWhiteSpace(refund.RefundPaymentNumber) ||
            amount <= 0 ||
            (record.PaymentSyncStatus != FortnoxPaymentSyncStatus.Registered &&
             record.PaymentStatus != FortnoxPaymentStatus.Paid))
            return null;

        var modeOfPayment = GetModeOfPayment(settings, order?.PaymentMethodSystemName);
        // This branch returns a resource key rather than a formatted message, so the caller must
        // localize it.
        if (string.IsNullOrWhiteSpace(modeOfPayment))
            return "Plugins.MelveVo.FortnoxIntegration.Log.NoPaymentModeConfigured";

        // A credit invoice number that is not an integer ends the call quietly with null, and
        // nothing is logged.
        if (!int.TryParse(refund.CreditInvoiceNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var creditInvoiceNumber))
            return null;

        // The refund is sent as a negative payment rounded to two decimals, so an amount of 100 is
        // posted as -100.00, dated on the Swedish calendar day.
        var paymentResult = await _fortnoxHttpClient.CreateInvoicePaymentAsync(connection, new FortnoxInvoicePayment
        {
            InvoiceNumber = creditInvoiceNumber,
            Amount = -FortnoxInvoiceBuilder.Round2(amount),
            PaymentDate = FortnoxHttpClient.FormatDate(FortnoxHttpClient.GetSwedishToday()),
            ModeOfPayment = modeOfPayment
        });

        if (!paymentResult.IsSuccess)
        {
            // The message shows the amount negated, as it was sent.
            var message = $"Refund payment for credit invoice {refund.CreditInvoiceNumber} and amount {-amount:0.00} could not be registered. Result: {paymentResult.Error}";

            await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.Payment, FortnoxLogLevel.Warning, message,
                paymentResult.FormatDetails(), refund.OrderId);

            return message;
        }

        // The payment number is truncated to the stored length and persisted at once, which makes
        // the guard above skip this refund on any later call.
        refund.RefundPaymentNumber = CommonHelper.EnsureMaximumLength(paymentResult.Data?.Number, FortnoxIntegrationDefaults.MaxNumberLength);
        await _orderSyncService.UpdateRefundAsync(refund);

        var details = paymentResult.FormatDetails();
        // Bookkeeping runs only when it is enabled, a payment number came back, and Fortnox did
        // not report the payment as already booked. A missing Booked flag counts as not booked.
        if (settings.BookkeepPayments && !string.IsNullOrWhiteSpace(refund.RefundPaymentNumber) && paymentResult.Data?.Booked != true)
        {
            var bookkeepResult = await _fortnoxHttpClient.BookkeepInvoicePaymentAsync(connection, refund.RefundPaymentNumber);
            // Both responses are kept in one details block so that the log shows the payment and
            // the bookkeeping call together.
            details = $"{details}{Environment.NewLine}{Environment.NewLine}{bookkeepResult.FormatDetails()}";

            if (!bookkeepResult.IsSuccess)
            {
                var message = $"Refund payment {refund.RefundPaymentNumber} for credit invoice {refund.CreditInvoiceNumber} could not be booked. Result: {bookkeepResult.Error}";

                await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.Payment, FortnoxLogLevel.Warning, message, details,
                    refund.OrderId);

                // The payment stays registered here, and only the bookkeeping failure is reported.
                return message;
            }
        }

        await _logService.LogAsync(settings, refund.StoreId, FortnoxLogType.Payment, FortnoxLogLevel.Success,
            $"Refund payment for credit invoice {refund.CreditInvoiceNumber}. Payment number: {refund.RefundPaymentNumber}. Amount: {-amount:0.00}. ModeOfPayment: {modeOfPayment}.",
            details, refund.OrderId);

        return null;
    }
}
