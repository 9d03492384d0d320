// Stand-in for nopCommerce (Nop.Core.Domain.Logging): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Logging;

public enum LogLevel
{
    Warning = 30,
    Error = 40
}

/// <summary>
/// A log record
/// </summary>
public class Log : BaseEntity
{
    public int LogLevelId { get; set; }

    public LogLevel LogLevel { get => (LogLevel)LogLevelId; set => LogLevelId = (int)value; }

    public string ShortMessage { get; set; }

    public string FullMessage { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
