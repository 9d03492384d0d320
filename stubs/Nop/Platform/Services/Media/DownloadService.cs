// Stand-in for nopCommerce (Nop.Services.Media): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

/// <summary>
/// Downloads (stored files)
/// </summary>
public interface IDownloadService
{
    Task InsertDownloadAsync(Download download);
}

public class DownloadService : IDownloadService
{
    private readonly IRepository<Download> _downloadRepository;

    public DownloadService(IRepository<Download> downloadRepository)
    {
        _downloadRepository = downloadRepository;
    }

    public virtual async Task InsertDownloadAsync(Download download)
    {
        await _downloadRepository.InsertAsync(download);
    }
}
