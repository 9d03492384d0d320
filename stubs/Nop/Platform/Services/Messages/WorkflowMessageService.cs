// Stand-in for nopCommerce (Nop.Services.Messages): written from the plugin's calls, not nopCommerce's code.
using System.Globalization;
using System.Net;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Services.Messages;

/// <summary>
/// Workflow messages: the stand-in queues them (QueuedEmail rows); nothing is sent
/// </summary>
public interface IWorkflowMessageService
{
    /// <summary>
    /// Queues the template (localized, tokens replaced) for the recipient; returns the queued e-mail id
    /// </summary>
    Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
        string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null);
}

public class WorkflowMessageService : IWorkflowMessageService
{
    private readonly ILocalizationService _localizationService;
    private readonly IRepository<QueuedEmail> _queuedEmailRepository;

    public WorkflowMessageService(ILocalizationService localizationService, IRepository<QueuedEmail> queuedEmailRepository)
    {
        _localizationService = localizationService;
        _queuedEmailRepository = queuedEmailRepository;
    }

    protected static string ReplaceTokens(string template, IEnumerable<Token> tokens, bool htmlEncode)
    {
        if (string.IsNullOrEmpty(template))
            return template;

        foreach (var token in tokens)
        {
            var value = Convert.ToString(token.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            // Replacement here always ignores case. nopCommerce's tokenizer follows the
            // CaseInvariantReplacement setting and does not encode tokens marked NeverHtmlEncoded.
            template = template.Replace($"%{token.Key}%", htmlEncode ? WebUtility.HtmlEncode(value) : value, StringComparison.InvariantCultureIgnoreCase);
        }

        return template;
    }

    public virtual async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId,
        IList<Token> tokens, string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null)
    {
        ArgumentNullException.ThrowIfNull(messageTemplate);
        ArgumentNullException.ThrowIfNull(emailAccount);

        var subject = await _localizationService.GetLocalizedAsync(messageTemplate, template => template.Subject, languageId);
        var body = await _localizationService.GetLocalizedAsync(messageTemplate, template => template.Body, languageId);

        // nopCommerce also sets the priority, the template's BCC addresses and any send delay on
        // the queued e-mail. This stub fills only these fields.
        var email = new QueuedEmail
        {
            From = emailAccount.Email,
            FromName = emailAccount.DisplayName,
            To = toEmailAddress,
            ToName = toName,
            Subject = ReplaceTokens(subject, tokens, false),
            Body = ReplaceTokens(body, tokens, true),
            AttachmentFilePath = attachmentFilePath,
            AttachmentFileName = attachmentFileName,
            EmailAccountId = emailAccount.Id,
            CreatedOnUtc = DateTime.UtcNow
        };
        await _queuedEmailRepository.InsertAsync(email);

        return email.Id;
    }
}
