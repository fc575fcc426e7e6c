/*
 * Adapts external source activities to the auto-tag and parsable reader interfaces by mapping each
 * field straight from the activity or its group, or to a fixed value. The timeline key given at
 * construction is returned for every activity, so one instance belongs to a single timeline.
 */
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.Activities.Display.TrackedProperties;
using Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;
using Oblatix.CyveTor.Shared.CyveTorGrammar;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class AutoTagExternalSourceActivityReader : IAutoTagActivityReader<ExternalSourceActivity>, IParsableActivityReader<ExternalSourceActivity>
{
    private readonly string _timelineKey;

    public AutoTagExternalSourceActivityReader(string timelineKey)
    {
        _timelineKey = timelineKey;
    }

    public string DisplayName(ExternalSourceActivity activity)
    {
        return activity.Name;
    }

    public string Notes(ExternalSourceActivity activity)
    {
        return activity.Notes;
    }

    public TrackedPropertiesDisplay TrackedPropertiesDisplay(ExternalSourceActivity activity)
    {
        // External activities show no tracked properties.
        return Oblatix.CyveTor.Shared.Activities.Display.TrackedProperties.TrackedPropertiesDisplay.None;
    }

    public DateTimeOffset StartTime(ExternalSourceActivity activity)
    {
        return activity.StartTime;
    }

    public DateTimeOffset EndTime(ExternalSourceActivity activity)
    {
        return activity.EndTime;
    }

    /// <summary>
    /// External source activities carry no folder, so null is returned for each of them.
    /// </summary>
    public string? FolderName(ExternalSourceActivity activity)
    {
        return null;
    }

    /// <summary>
    /// The group name is both grouping key and display name, so two groups with the same name fall
    /// into one group.
    /// </summary>
    public string GroupKey(ExternalSourceActivity activity)
    {
        return activity.Group.Name;
    }

    public string GroupDisplayName(ExternalSourceActivity activity)
    {
        return activity.Group.Name;
    }

    /// <summary>
    /// External source time is reported as not billable, whatever its group.
    /// </summary>
    public bool IsBillable(ExternalSourceActivity activity)
    {
        return false;
    }

    public string? Color(ExternalSourceActivity activity)
    {
        return activity.Group.Color;
    }

    public string TimelineKey(ExternalSourceActivity activity)
    {
        return _timelineKey;
    }
}
