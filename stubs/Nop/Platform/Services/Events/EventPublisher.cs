// Stand-in for nopCommerce (Nop.Services.Events): written from the plugin's calls, not nopCommerce's code.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events;

/// <summary>
/// Handles events of type T
/// </summary>
public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

/// <summary>
/// Publishes events to their consumers
/// </summary>
public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary>
/// Calls every IConsumer&lt;TEvent&gt; registered in the scope; a consumer's exception is logged and
/// does not stop the others
/// </summary>
public class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                try
                {
                    await _serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
                catch
                {
                    // the log must not break publishing
                }
            }
        }
    }
}
