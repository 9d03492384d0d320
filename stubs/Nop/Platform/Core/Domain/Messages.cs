// Stand-in for nopCommerce (Nop.Core.Domain.Messages): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Messages;

/// <summary>
/// An e-mail account messages are sent from
/// </summary>
public class EmailAccount : BaseEntity
{
    public string Email { get; set; }

    public string DisplayName { get; set; }

    public string Host { get; set; }

    public int Port { get; set; }
}

public class EmailAccountSettings : ISettings
{
    public int DefaultEmailAccountId { get; set; }
}

/// <summary>
/// An e-mail waiting in the queue (the stand-in queues, nothing is sent)
/// </summary>
public class QueuedEmail : BaseEntity
{
    public string From { get; set; }

    public string FromName { get; set; }

    public string To { get; set; }

    public string ToName { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public string AttachmentFilePath { get; set; }

    public string AttachmentFileName { get; set; }

    public int EmailAccountId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
