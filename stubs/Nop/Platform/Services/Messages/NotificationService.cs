// Stand-in for nopCommerce (Nop.Services.Messages): written from the plugin's calls, not nopCommerce's code.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

/// <summary>
/// A notification for the admin (shown by the host's layout)
/// </summary>
public class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    public bool Encode { get; set; } = true;
}

/// <summary>
/// Notifications for the admin
/// </summary>
public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);

    /// <summary>
    /// Logs the exception and shows its message as an error
    /// </summary>
    Task ErrorNotificationAsync(Exception exception);
}

/// <summary>
/// Keeps notifications in the request's TempData (so they survive a redirect), or in the scope when
/// there is no request; the host's layout reads them with TakeNotifications
/// </summary>
public class NotificationService : INotificationService
{
    public const string TempDataKey = "nop.notifications";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger _logger;
    private readonly List<NotifyData> _scopeNotifications = new();

    public NotificationService(IHttpContextAccessor httpContextAccessor, ILogger logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    protected virtual ITempDataDictionary GetTempData()
    {
        var context = _httpContextAccessor.HttpContext;

        return context == null ? null : context.RequestServices.GetService<ITempDataDictionaryFactory>()?.GetTempData(context);
    }

    protected virtual void AddNotification(NotifyType type, string message, bool encode)
    {
        var notification = new NotifyData { Type = type, Message = message, Encode = encode };
        var tempData = GetTempData();
        if (tempData == null)
        {
            _scopeNotifications.Add(notification);
            return;
        }

        var list = tempData.Peek(TempDataKey) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();
        list.Add(notification);
        tempData[TempDataKey] = JsonSerializer.Serialize(list);
    }

    /// <summary>
    /// Returns the pending notifications and removes them (host hook: call it from the layout)
    /// </summary>
    public virtual IList<NotifyData> TakeNotifications()
    {
        var result = new List<NotifyData>(_scopeNotifications);
        _scopeNotifications.Clear();

        var tempData = GetTempData();
        if (tempData?[TempDataKey] is string json)
        {
            result.AddRange(JsonSerializer.Deserialize<List<NotifyData>>(json) ?? new List<NotifyData>());
            tempData.Remove(TempDataKey);
        }

        return result;
    }

    public virtual void SuccessNotification(string message, bool encode = true) => AddNotification(NotifyType.Success, message, encode);

    public virtual void WarningNotification(string message, bool encode = true) => AddNotification(NotifyType.Warning, message, encode);

    public virtual void ErrorNotification(string message, bool encode = true) => AddNotification(NotifyType.Error, message, encode);

    public virtual async Task ErrorNotificationAsync(Exception exception)
    {
        if (exception == null)
            return;

        await _logger.ErrorAsync(exception.Message, exception);

        ErrorNotification(exception.Message);
    }
}
