// Stand-in for nopCommerce (Nop.Services.Messages): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Data;

namespace Nop.Services.Messages;

/// <summary>
/// Message templates
/// </summary>
public interface IMessageTemplateService
{
    /// <summary>
    /// Templates with the name (stores are not mapped: storeId is ignored)
    /// </summary>
    Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);

    Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);

    /// <summary>
    /// Deletes the template and its localized values
    /// </summary>
    Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
}

public class MessageTemplateService : IMessageTemplateService
{
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    private readonly IRepository<MessageTemplate> _messageTemplateRepository;

    public MessageTemplateService(IRepository<LocalizedProperty> localizedPropertyRepository,
        IRepository<MessageTemplate> messageTemplateRepository)
    {
        _localizedPropertyRepository = localizedPropertyRepository;
        _messageTemplateRepository = messageTemplateRepository;
    }

    public virtual async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplateName);

        // nopCommerce caches the templates per name and store. This stub queries the repository on
        // every call.
        return await _messageTemplateRepository.GetAllAsync(query => query
            .Where(template => template.Name == messageTemplateName)
            .OrderBy(template => template.Id));
    }

    public virtual async Task InsertMessageTemplateAsync(MessageTemplate messageTemplate)
    {
        await _messageTemplateRepository.InsertAsync(messageTemplate);
    }

    public virtual async Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate)
    {
        var group = nameof(MessageTemplate);
        var id = messageTemplate.Id;
        await _localizedPropertyRepository.DeleteAsync(property => property.LocaleKeyGroup == group && property.EntityId == id);
        await _messageTemplateRepository.DeleteAsync(messageTemplate);
    }
}
