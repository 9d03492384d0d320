// Stand-in for nopCommerce (Nop.Services.Logging): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

/// <summary>
/// The application log (Log rows)
/// </summary>
public interface ILogger
{
    Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);

    Task InformationAsync(string message, Exception exception = null, Customer customer = null);

    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}

public class DefaultLogger : ILogger
{
    private readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    public virtual async Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
    {
        await _logRepository.InsertAsync(new Log
        {
            LogLevel = logLevel,
            ShortMessage = shortMessage ?? string.Empty,
            FullMessage = fullMessage ?? string.Empty,
            CustomerId = customer?.Id,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    public virtual Task InformationAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Information, message, exception?.ToString(), customer);
    }

    public virtual Task WarningAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Warning, message, exception?.ToString(), customer);
    }

    public virtual Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Error, message, exception?.ToString(), customer);
    }
}
