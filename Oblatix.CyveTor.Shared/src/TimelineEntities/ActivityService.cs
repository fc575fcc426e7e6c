using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.TimelineEntities;

/// <summary>
/// Deletes activities of a timeline on the server, by appending changes to its change log. The
/// caller holds the timeline's lock.
/// </summary>
public class ActivityService
{
    private readonly ITimelineService _timelineService;

    public ActivityService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Deletes the activities with the given ids; ids that are no activity of the timeline are
    /// left out, so no changes means none was found.
    /// </summary>
    public async Task<(Timeline Timeline, Change[] Changes)> DeleteActivitiesAsync(Timeline timeline, int[] activityIds,
        string? changeBy = null, CancellationToken cancellationToken = default)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, changeBy, cancellationToken).ConfigureAwait(false);
        foreach (var activityId in activityIds.Distinct())
        {
            if (edit.Get(activityId) is { EntityType: EntityTypes.Activity } activity)
                edit.Delete(activity);
        }

        var updated = await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
        return (updated, edit.Changes.ToArray());
    }

    /// <summary>
    /// Removes the time in the given local-time selections from the timeline's activities:
    /// activities inside them are deleted, others shortened or split.
    /// </summary>
    public async Task<(Timeline Timeline, Change[] Changes)> DeleteActivitiesAsync(Timeline timeline,
        Interval<DateTimeSeconds>[] selections, CancellationToken cancellationToken = default)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, null, cancellationToken).ConfigureAwait(false);
        var ranges = selections.Select(s => ((DateTime)s.Start, (DateTime)s.End)).ToArray();
        foreach (var activity in edit.OfType(EntityTypes.Activity).OrderBy(a => a.EntityId).ToArray())
            edit.CutOut(activity, ranges);

        var updated = await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
        return (updated, edit.Changes.ToArray());
    }
}
