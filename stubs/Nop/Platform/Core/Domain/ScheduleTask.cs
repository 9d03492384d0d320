// Stand-in for nopCommerce (Nop.Core.Domain.ScheduleTasks): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.ScheduleTasks;

/// <summary>
/// A schedule task: Type names the IScheduleTask class to run every Seconds
/// </summary>
public class ScheduleTask : BaseEntity
{
    public string Name { get; set; }

    public int Seconds { get; set; }

    public string Type { get; set; }

    public bool Enabled { get; set; }

    public bool StopOnError { get; set; }

    public DateTime? LastStartUtc { get; set; }

    public DateTime? LastEndUtc { get; set; }

    public DateTime? LastSuccessUtc { get; set; }
}
