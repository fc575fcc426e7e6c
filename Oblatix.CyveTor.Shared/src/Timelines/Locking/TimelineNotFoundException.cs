namespace Oblatix.CyveTor.Shared.Timelines.Locking;

public class TimelineNotFoundException : Exception
{
    public string TimelineKey { get; }

    public TimelineNotFoundException(string timelineKey)
        : base($"Timeline '{timelineKey}' does not exist.")
    {
        TimelineKey = timelineKey;
    }
}
