// Stand-in for nopCommerce's task manager: runs every enabled schedule task on its interval, and one at once ("Run now").
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.ScheduleTasks;

namespace NopHost;

public class ScheduleTaskRunner : BackgroundService
{
    /// <summary>
    /// This one semaphore serves the whole class, so tasks run one at a time, whether started by
    /// the loop or by Run now; nopCommerce's scheduler times tasks on separate threads, so there
    /// tasks can overlap.
    /// </summary>
    private static readonly SemaphoreSlim _running = new(1, 1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                IList<ScheduleTask> tasks;
                await using (var scope = EngineContext.Current.CreateScope())
                    tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();

                foreach (var task in tasks.Where(task => task.LastStartUtc == null || task.LastStartUtc.Value.AddSeconds(task.Seconds) <= DateTime.UtcNow))
                    await RunAsync(task.Id);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"Schedule tasks: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Runs the task in its own scope (EngineContext.Current.CreateScope), recording its start, end and success
    /// </summary>
    public static async Task<string> RunAsync(int taskId)
    {
        await _running.WaitAsync();
        try
        {
            await using var scope = EngineContext.Current.CreateScope();
            var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
            var task = await taskService.GetTaskByIdAsync(taskId);
            if (task == null)
                return "No such task.";

            task.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
            try
            {
                var type = Type.GetType(task.Type) ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType(task.Type)).FirstOrDefault(found => found != null)
                    ?? throw new InvalidOperationException($"The task type '{task.Type}' is not loaded.");
                await ((IScheduleTask)scope.ServiceProvider.GetRequiredService(type)).ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
                return null;
            }
            catch (Exception exception)
            {
                if (task.StopOnError)
                    task.Enabled = false;
                await scope.ServiceProvider.GetRequiredService<Nop.Services.Logging.ILogger>().ErrorAsync($"Task '{task.Name}': {exception.Message}", exception);
                return exception.Message;
            }
            finally
            {
                task.LastEndUtc = DateTime.UtcNow;
                await taskService.UpdateTaskAsync(task);
            }
        }
        finally
        {
            _running.Release();
        }
    }
}
