// Stand-in for nopCommerce (Nop.Core.Domain.Media): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Media;

/// <summary>
/// A stored file (DownloadBinary is a blob column)
/// </summary>
public class Download : BaseEntity
{
    public Guid DownloadGuid { get; set; }

    public bool UseDownloadUrl { get; set; }

    public string DownloadUrl { get; set; }

    public byte[] DownloadBinary { get; set; }

    public string ContentType { get; set; }

    public string Filename { get; set; }

    public string Extension { get; set; }

    public bool IsNew { get; set; }
}
