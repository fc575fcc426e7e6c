using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// When a timeline was last changed, and from which environment.
/// </summary>
public class TimelineLastUpdate
{
    public SystemEnvironment? Environment { get; }
    public DateTime UpdatedUtcTime { get; }

    public TimelineLastUpdate(SystemEnvironment? environment, DateTime updatedUtcTime)
    {
        Environment = environment;
        UpdatedUtcTime = updatedUtcTime;
    }
}
