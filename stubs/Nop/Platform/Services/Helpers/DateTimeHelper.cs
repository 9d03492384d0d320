// Stand-in for nopCommerce (Nop.Services.Helpers): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Services.Helpers;

/// <summary>
/// Date and time conversion
/// </summary>
public interface IDateTimeHelper
{
    /// <summary>
    /// Converts the time to the user's (the host's local) time zone
    /// </summary>
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
}

public class DateTimeHelper : IDateTimeHelper
{
    public virtual Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);

        return Task.FromResult(sourceDateTimeKind == DateTimeKind.Utc
            ? TimeZoneInfo.ConvertTimeFromUtc(dt, TimeZoneInfo.Local)
            : TimeZoneInfo.ConvertTime(dt, TimeZoneInfo.Local));
    }
}
