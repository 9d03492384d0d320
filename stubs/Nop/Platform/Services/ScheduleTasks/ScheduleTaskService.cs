// Stand-in for nopCommerce (Nop.Services.ScheduleTasks): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>
/// A task the host runs on its schedule
/// </summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}

/// <summary>
/// Schedule tasks (ScheduleTask rows)
/// </summary>
public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);

    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public virtual Task<ScheduleTask> GetTaskByIdAsync(int taskId) =>
        _taskRepository.GetByIdAsync(taskId);

    public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        type = type.Trim();

        // With several tasks of one type, this stub returns the one with the lowest id, whereas
        // nopCommerce orders by descending id and so returns the newest.
        return (await _taskRepository.GetAllAsync(query => query.Where(task => task.Type == type).OrderBy(task => task.Id)))
            .FirstOrDefault();
    }

    /// <summary>
    /// All tasks; only enabled ones unless showHidden
    /// </summary>
    public virtual async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
    {
        return await _taskRepository.GetAllAsync(query => query
            .Where(task => showHidden || task.Enabled)
            .OrderByDescending(task => task.Seconds).ThenBy(task => task.Id));
    }

    public virtual async Task InsertTaskAsync(ScheduleTask task)
    {
        await _taskRepository.InsertAsync(task);
    }

    public virtual async Task UpdateTaskAsync(ScheduleTask task)
    {
        await _taskRepository.UpdateAsync(task);
    }

    public virtual async Task DeleteTaskAsync(ScheduleTask task)
    {
        await _taskRepository.DeleteAsync(task);
    }
}
