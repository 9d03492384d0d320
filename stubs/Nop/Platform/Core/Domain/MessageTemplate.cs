// Stand-in for nopCommerce (Nop.Core.Domain.Messages): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Messages;

/// <summary>
/// A message template; Subject and Body hold %Token% placeholders and can be localized
/// </summary>
public class MessageTemplate : BaseEntity
{
    public string Name { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public bool IsActive { get; set; }

    public int EmailAccountId { get; set; }

    public bool LimitedToStores { get; set; }
}
