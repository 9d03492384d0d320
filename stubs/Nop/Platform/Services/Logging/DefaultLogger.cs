// Stand-in for nopCommerce (Nop.Services.Logging): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

/// <summary>
/// The application log (Log rows)
/// </summary>
public interface ILogger
{
    Task WarningAsync(string message);

    Task ErrorAsync(string message, Exception exception = null);
}

public class DefaultLogger : ILogger
{
    private readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    protected virtual async Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage)
    {
        // nopCommerce also records the IP address, customer, page URL and referrer URL. This stub
        // stores only the level, the messages and the time.
        await _logRepository.InsertAsync(new Log
        {
            LogLevel = logLevel,
            ShortMessage = shortMessage ?? string.Empty,
            FullMessage = fullMessage ?? string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    public virtual Task WarningAsync(string message)
    {
        return InsertLogAsync(LogLevel.Warning, message, null);
    }

    public virtual Task ErrorAsync(string message, Exception exception = null)
    {
        return InsertLogAsync(LogLevel.Error, message, exception?.ToString());
    }
}
