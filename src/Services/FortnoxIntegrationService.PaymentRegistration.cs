/*
 * Registers the payment of a paid nopCommerce order against its Fortnox invoice.
 * ProcessPaymentAsync reads the invoice, pays its current balance with the mode of payment mapped
 * from the order's payment method, and can write off a small rounding difference to a configured
 * account. Foreign-currency invoices are priced at the invoice's own rate, and the payment is
 * bookkept when enabled. The result is true on success, false on a recorded failure and null when
 * skipped or nothing was due; Retriable is true only for connection problems, where the record
 * gets a postponed next attempt instead of a failure. On retries, existing payments are matched
 * through DatesEqual and AmountsEqual so a payment whose response was lost is not registered
 * twice.
 */
using System.Globalization;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;

using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    /// <summary>
    /// Registers the payment of an order's Fortnox invoice.
    /// </summary>
    private async Task<(bool? Success, bool Retriable, string? Error)> ProcessPaymentAsync(FortnoxOrderSync record, Order? order, FortnoxIntegrationSettings settings, FortnoxConnection connection)
    {
        // A caller that already has the order can pass it in; otherwise it is loaded by the
        // record's order id.
        order ??= await this._orderService.GetOrderByIdAsync(record.OrderId);
        if (order is null || order.Deleted)
        {
            await this.SkipPaymentAsync(record, order, settings, "The order was deleted, the payment cannot be registered.");

            return (null, false, "The order was deleted, the payment cannot be registered.");
        }

        // An unpaid order resets the payment sync state to None and clears the next attempt, and
        // the message is returned as Error even though Success is null.
        if (!FortnoxInvoiceBuilder.IsPaid(order))
        {
            // An unpaid order is not an error: the payment is registered once the order has been paid.
            record.PaymentSyncStatus = FortnoxPaymentSyncStatus.None;
            record.PaymentNextAttemptOnUtc = null;
            await this._orderSyncService.UpdateAsync(record);

            return (null, false, $"The order has not been paid yet (\"{order.CustomOrderNumber}\" is \"{order.PaymentStatus}\").");
        }

        // No mode of payment means Fortnox cannot tell which account to book the payment against.
        var modeOfPayment = GetModeOfPayment(settings, order.PaymentMethodSystemName);
        // A blank or whitespace mode of payment counts as not configured and skips the payment.
        if (string.IsNullOrWhiteSpace(modeOfPayment))
        {
            var reason = $"No Fortnox mode of payment is configured for payment method \"{order.PaymentMethodSystemName}\".";

            await this.SkipPaymentAsync(record, order, settings, reason);

            return (null, false, reason);
        }

        // Without an invoice number there is no invoice to pay.
        if (!int.TryParse(record.InvoiceNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var invoiceNumber))
        {
            // The stored number must parse as an invariant integer, so "1042" works while "F-1042"
            // fails; this failure is recorded as not retryable.
            var invoiceNumberError = $"Invoice number \"{record.InvoiceNumber}\" could not be used as the Fortnox invoice number.";

            await this.FailPaymentAsync(record, order, settings, invoiceNumberError, null, retryable: false);

            return (false, false, invoiceNumberError);
        }

        // The Fortnox invoice number is the order's document reference, so this reads the invoice of exactly the order being registered.
        var invoiceResult = await this._fortnoxHttpClient.GetInvoiceAsync(connection, record.InvoiceNumber);
        // A successful response without data is treated the same as a failed read.
        if (!invoiceResult.IsSuccess || invoiceResult.Data is null)
        {
            // Connection problems do not fail the payment: the error is cut to 4000 characters,
            // the next attempt is postponed using Fortnox's RetryAtUtc when given, and Retriable
            // is returned as true.
            if (invoiceResult.IsConnectionProblem)
            {
                record.PaymentLastError = CommonHelper.EnsureMaximumLength(invoiceResult.Error, 4000, null)!;
                record.PaymentNextAttemptOnUtc = GetPostponeUntilUtc(invoiceResult.RetryAtUtc);
                await this._orderSyncService.UpdateAsync(record);

                return (null, true, invoiceResult.Error);
            }

            var readError = $"Invoice {record.InvoiceNumber} could not be read from Fortnox: {invoiceResult.Error}";

            // Other read errors are recorded as retryable failures, yet this call returns
            // Retriable false.
            await this.FailPaymentAsync(record, order, settings, readError, invoiceResult.FormatDetails(), retryable: true);

            return (false, false, readError);
        }

        // The fresh invoice fields are copied onto the record before the checks below, so every
        // later step works with current invoice values.
        ApplyInvoiceFields(record, invoiceResult.Data);

        if (invoiceResult.Data.Cancelled == true)
        {
            await this.SkipPaymentAsync(record, order, settings, $"Fortnox invoice {record.InvoiceNumber} was cancelled, the payment cannot be registered.");

            return (null, false, $"Fortnox invoice {record.InvoiceNumber} was cancelled, the payment cannot be registered.");
        }

        // The payment date comes from when the order was paid, or the current time if that is
        // unknown.
        var paidOnUtc = order.PaidDateUtc ?? DateTime.UtcNow;

        // A zero or negative balance means the invoice is already settled: the record is completed
        // without a payment number, using the invoice's final pay date, and nothing is sent.
        var amountToRegister = invoiceResult.Data.Balance ?? record.InvoiceBalance;

        if (amountToRegister <= decimal.Zero)
        {
            await this.CompletePaymentAsync(record, null, FortnoxHttpClient.SwedishDateToUtc(invoiceResult.Data.FinalPayDate));

            await this._logService.LogAsync(settings, record.StoreId, FortnoxLogType.Payment, FortnoxLogLevel.Success, $"Invoice {record.InvoiceNumber} for order {order.CustomOrderNumber} is already paid at Fortnox, no payment was registered.", invoiceResult.FormatDetails(), order.Id);

            return (null, false, null);
        }

        // The date is converted to a Swedish calendar date and formatted once, and this same
        // string is reused by the duplicate check below.
        var paymentDate = FortnoxHttpClient.FormatDate(FortnoxHttpClient.ToSwedishDate(paidOnUtc));

        var payment = new FortnoxInvoicePayment
        {
            InvoiceNumber = invoiceNumber,
            PaymentDate = paymentDate,

            ModeOfPayment = modeOfPayment,

            // Always the balance Fortnox reports and never the order's total.
            Amount = amountToRegister
        };

        // The invoice's own total and balance decide whether the order is exactly what the invoice is for.
        var toPay = invoiceResult.Data.TotalToPay ?? invoiceResult.Data.Total ?? amountToRegister;
        // Example: an invoice total of 1000.00 and an order total of 999.60 give a rounding
        // difference of 0.40, while totals of 999.60 and 1000.00 give -0.40.
        var orderTotal = FortnoxInvoiceBuilder.Round2(order.OrderTotal);
        var roundingDifference = FortnoxInvoiceBuilder.Round2(toPay - orderTotal);

        // A blank currency counts as the home currency, and the comparison ignores letter case.
        var foreignCurrency = !string.IsNullOrWhiteSpace(invoiceResult.Data.Currency) && !string.Equals(invoiceResult.Data.Currency, FortnoxIntegrationDefaults.HomeCurrency, StringComparison.InvariantCultureIgnoreCase);

        // The write-off applies only to a home-currency invoice with nothing paid yet (balance
        // equals the total), a nonzero difference below MaxWriteOff and a rounding account set.
        if (!foreignCurrency && amountToRegister == toPay && roundingDifference != decimal.Zero && Math.Abs(roundingDifference) < FortnoxIntegrationDefaults.MaxWriteOff && settings.RoundingAccount > 0)
        {
            // Pay the order's amount and write the rounding difference off to the rounding account.
            payment.Amount = amountToRegister - roundingDifference;
            payment.WriteOffs = new List<FortnoxWriteOff>
            {
                new()
                {
                    // With a difference of 0.40 on a balance of 1000.00, the payment becomes
                    // 999.60 and 0.40 is written off; with -0.40 the payment becomes 1000.00 and
                    // -0.40 is written off.
                    Amount = roundingDifference,
                    AccountNumber = settings.RoundingAccount.ToString(CultureInfo.InvariantCulture),
                    Description = FortnoxDocumentTexts.Get("invoice-rounding", FortnoxDocumentTexts.Rounding)
                }
            };
        }

        // Priced at the invoice's own exchange rate, a missing unit counting as one.
        if (foreignCurrency && invoiceResult.Data.CurrencyRate is { } currencyRate and > decimal.Zero)
        {
            // AmountCurrency is the balance times the unit divided by the rate, so a balance of
            // 1100 at rate 11 with unit 1 gives 100.00, and at rate 1100 with unit 100 also gives
            // 100.00.
            var currencyUnit = invoiceResult.Data.CurrencyUnit is { } unit and > decimal.Zero ? unit : decimal.One;
            payment.AmountCurrency = FortnoxInvoiceBuilder.Round2(amountToRegister * currencyUnit / currencyRate);
        }

        // A payment whose result was lost may in fact exist in Fortnox. It may only be recognised by the exact payment date, mode of payment and amount.
        if (record.PaymentAttempts > 0)
        {
            // This lookup runs only when an earlier attempt was made; a listing error that is not
            // a connection problem falls through and the payment is created anyway.
            var existingResult = await this._fortnoxHttpClient.ListInvoicePaymentsAsync(connection, record.InvoiceNumber);

            if (existingResult.IsSuccess)
            {
                // The match uses payment.Amount after any write-off was subtracted, and the first
                // matching payment wins.
                var existingPayment = existingResult.Data?.FirstOrDefault(p => DatesEqual(p.PaymentDate, paymentDate) && string.Equals(p.ModeOfPayment, payment.ModeOfPayment, StringComparison.InvariantCultureIgnoreCase) && AmountsEqual(p.Amount, payment.Amount));

                if (existingPayment is not null)
                {
                    // A recovered payment completes the record with its Fortnox number and counts
                    // as success.
                    await this.CompletePaymentAsync(record, existingPayment.Number, paidOnUtc);

                    await this._logService.LogAsync(settings, record.StoreId, FortnoxLogType.Payment, FortnoxLogLevel.Warning, $"Payment {existingPayment.Number} for order {order.CustomOrderNumber} was recovered as already registered for invoice {record.InvoiceNumber} " + "instead of being registered again.", existingResult.FormatDetails(), order.Id);

                    return (true, false, null);
                }
            }
            else if (existingResult.IsConnectionProblem)
            {
                record.PaymentLastError = CommonHelper.EnsureMaximumLength(existingResult.Error, 4000, null)!;
                record.PaymentNextAttemptOnUtc = GetPostponeUntilUtc(existingResult.RetryAtUtc);
                await this._orderSyncService.UpdateAsync(record);

                return (null, true, existingResult.Error);
            }
        }

        var paymentResult = await this._fortnoxHttpClient.CreateInvoicePaymentAsync(connection, payment);

        var paymentDetails = new List<string> { paymentResult.FormatDetails() };

        if (!paymentResult.IsSuccess)
        {
            if (paymentResult.IsConnectionProblem)
            {
                record.PaymentLastError = CommonHelper.EnsureMaximumLength(paymentResult.Error, 4000, null)!;
                record.PaymentNextAttemptOnUtc = GetPostponeUntilUtc(paymentResult.RetryAtUtc);
                await this._orderSyncService.UpdateAsync(record);

                return (null, true, paymentResult.Error);
            }

            var problem = paymentResult.Error ?? "Unknown Fortnox error";
            // A failed create whose outcome is uncertain is still recorded as a retryable failure,
            // with that uncertainty noted in the error.
            if (paymentResult.IsUncertain)
                problem += " The outcome is uncertain.";

            await this.FailPaymentAsync(record, order, settings, problem, string.Join(Environment.NewLine + Environment.NewLine, paymentDetails), retryable: true);

            return (false, false, problem);
        }

        // The payment number stays null if the response carries no data, which also skips
        // bookkeeping below.
        var paymentNumber = paymentResult.Data?.Number;

        var bookkeepWarnings = new List<string>();

        // Bookkeeping runs only when enabled, a number is known and Fortnox did not already report
        // the payment as booked; a bookkeeping failure only adds a warning and does not undo the
        // payment.
        if (settings.BookkeepPayments && !string.IsNullOrWhiteSpace(paymentNumber) && paymentResult.Data?.Booked != true)
        {
            var bookkeepResult = await this._fortnoxHttpClient.BookkeepInvoicePaymentAsync(connection, paymentNumber);
            paymentDetails.Add(bookkeepResult.FormatDetails());

            if (!bookkeepResult.IsSuccess)
                bookkeepWarnings.Add($"Payment {paymentNumber} was created in Fortnox but could not be bookkept ({bookkeepResult.Error}).");
        }

        await this.CompletePaymentAsync(record, paymentNumber, paidOnUtc);

        // The balance and status are set locally to settled after the payment, without reading the
        // invoice again.
        record.InvoiceBalance = decimal.Zero;
        record.InvoiceStatus = "Settled";
        await this._orderSyncService.UpdateAsync(record);

        var message = $"Order {order.CustomOrderNumber}: invoice {record.InvoiceNumber} was paid at Fortnox with payment {paymentNumber}, {payment.Amount:0.00} {invoiceResult.Data.Currency ?? FortnoxIntegrationDefaults.HomeCurrency}, {paymentDate} as payment date and mode of payment {modeOfPayment}";

        // The rounding note is added only when a write-off was attached to the payment.
        var writeOffMessage = payment.WriteOffs?.Any() == true
            ? $", rounding {roundingDifference:0.00} written off to account {settings.RoundingAccount}"
            : string.Empty;

        message = message + writeOffMessage + ".";

        // Any bookkeeping warning lowers the log level to Warning and is appended to the message.
        await this._logService.LogAsync(settings, record.StoreId, FortnoxLogType.Payment, bookkeepWarnings.Any() ? FortnoxLogLevel.Warning : FortnoxLogLevel.Success, message + (bookkeepWarnings.Any() ? " " + string.Join(" ", bookkeepWarnings) : string.Empty), string.Join(Environment.NewLine + Environment.NewLine, paymentDetails), order.Id);

        await this.AddOrderNoteAsync(order.Id, message, false, 0);

        return (true, false, null);
    }

    /// <summary>
    /// Compares two Fortnox dates (yyyy-MM-dd)
    /// </summary>
    private static bool DatesEqual(string first, string second)
    {
        // Surrounding spaces are ignored and two nulls count as equal, so " yyyy-MM-dd" matches
        // "yyyy-MM-dd" with the same digits.
        return string.Equals(first?.Trim(), second?.Trim(), StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Compares two amounts to the öre
    /// </summary>
    private static bool AmountsEqual(decimal? first, decimal? second)
    {
        // A null on either side never matches; 100.004 matches 100.00, while 100.005 does not.
        return first.HasValue && second.HasValue && Math.Abs(first.Value - second.Value) < 0.005m;
    }
}
