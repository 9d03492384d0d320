/*
 * Emails an order's Fortnox invoice with the PDF attached. It resolves the store's message
 * template, a recipient address, a language and a sending account, and refreshes the sync record
 * from the current Fortnox invoice. It then builds store, order and customer tokens plus Fortnox
 * invoice tokens and hands everything to the workflow message service. Each lookup falls back step
 * by step, and the method returns early with a message when a required piece is missing. The flag
 * is true for a missing or inactive template and a missing email account, and false when the
 * recipient is missing or the message was handed off.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Fortnox integration service implementation
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Invoice Email

    /// <summary>
    /// Sends the Fortnox invoice of an order by email to the billing address or customer,
    /// with the invoice PDF attached.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <param name="connection">The Fortnox connection.</param>
    /// <param name="record">The order sync record holding the invoice data.</param>
    /// <param name="pdfPath">The path of the invoice PDF.</param>
    /// <param name="fileName">The attachment file name.</param>
    /// <returns>The error message or null, and a flag.</returns>
    public async Task<(string, bool)> SendInvoiceEmailAsync(Order order, FortnoxConnection connection,
        FortnoxOrderSync record, string pdfPath, string fileName)
    {
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);

        // Resolve and validate the message template
        var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(
            FortnoxIntegrationDefaults.InvoiceEmailTemplateName,
            order.StoreId);

        // Only the first template with the configured name for the store is used; any others are
        // ignored.
        var template = templates.FirstOrDefault();

        if (template is null)
        {
            return ("Message template not found.", true);
        }

        if (!template.IsActive)
        {
            return ("Message template is not active.", true);
        }

        // Resolve billing email with fallback to customer
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var recipientEmail = billingAddress?.Email;

        // A null, empty or whitespace billing email falls back to the customer's account email; a
        // missing billing address also lands here.
        if (string.IsNullOrWhiteSpace(recipientEmail))
        {
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            recipientEmail = customer?.Email;
        }

        // Unlike the template and account failures, this case returns false as its flag.
        if (string.IsNullOrWhiteSpace(recipientEmail))
        {
            return ("Recipient email is not available in the billing address or customer record.", false);
        }

        // Resolve language
        var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);

        // Covers both a missing language and an unpublished one. The store's first language is
        // then used, and if the store has none the id becomes 0 at the next step.
        if (language?.Published != true)
        {
            var languages = await _languageService.GetAllLanguagesAsync(storeId: order.StoreId);
            language = languages.FirstOrDefault();
        }

        var languageId = language?.Id ?? 0;

        // Resolve email account
        var templateEmailAccountId = await _localizationService.GetLocalizedAsync(
            template,
            mt => mt.EmailAccountId,
            languageId,
            returnDefaultValue: true);

        // The template's localized account id is tried first (returnDefaultValue yields the
        // template's own value when none is localized), then the default account from settings,
        // then the first of all accounts.
        var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(templateEmailAccountId);

        if (emailAccount is null)
        {
            emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId);

            if (emailAccount is null)
            {
                var allAccounts = await _emailAccountService.GetAllEmailAccountsAsync();
                emailAccount = allAccounts.FirstOrDefault();
            }
        }

        if (emailAccount is null)
        {
            return ("No email account is available.", true);
        }

        // Fetch invoice details from Fortnox
        string dueDate = null;

        var invoiceResponse = await _fortnoxHttpClient.GetInvoiceAsync(connection, record.InvoiceNumber);

        // If the invoice can't be fetched, the email still goes out with an empty due date and the
        // invoice values already stored on the record.
        if (invoiceResponse.IsSuccess && invoiceResponse.Data != null)
        {
            dueDate = invoiceResponse.Data.DueDate;

            // Updates the in-memory record so the invoice number, total and OCR tokens below carry
            // Fortnox's current values.
            ApplyInvoiceFields(record, invoiceResponse.Data);
        }

        // Compose message tokens
        var tokens = new List<Token>();

        await _messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount, languageId);
        await _messageTokenProvider.AddOrderTokensAsync(tokens, order, languageId);
        await _messageTokenProvider.AddCustomerTokensAsync(tokens, order.CustomerId);

        tokens.Add(new Token("Fortnox.InvoiceNumber", record.InvoiceNumber ?? string.Empty));
        // Always two decimals with a dot, whatever the culture, e.g. 1234.5 becomes "1234.50".
        tokens.Add(new Token("Fortnox.InvoiceTotal", record.InvoiceTotal.ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Fortnox.InvoiceDueDate", dueDate ?? string.Empty));
        tokens.Add(new Token("Fortnox.InvoiceOcr", record.Ocr ?? string.Empty));

        // With no billing address this concatenates to " ", which trims to an empty name; with
        // only a first name the trailing space is trimmed away.
        var recipientName = (string.Concat(billingAddress?.FirstName, " ", billingAddress?.LastName)).Trim();

        // Deliver the email with PDF attachment
        await _workflowMessageService.SendNotificationAsync(
            messageTemplate: template,
            emailAccount: emailAccount,
            languageId: languageId,
            tokens: tokens,
            toEmailAddress: recipientEmail,
            toName: recipientName,
            attachmentFilePath: pdfPath,
            attachmentFileName: fileName);

        // The send call's outcome is not inspected, so reaching this line reports success.
        return (null, false);
    }

    #endregion
}
