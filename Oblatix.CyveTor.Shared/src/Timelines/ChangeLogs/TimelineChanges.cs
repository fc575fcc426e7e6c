namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// Changes read from a timeline's change log, with the timeline as it was when they were read.
/// </summary>
public class TimelineChanges
{
    public Timeline Timeline { get; }
    public Change[] Changes { get; }

    public TimelineChanges(Timeline timeline, Change[] changes)
    {
        Timeline = timeline;
        Changes = changes;
    }
}
