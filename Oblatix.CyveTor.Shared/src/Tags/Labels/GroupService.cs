using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Tags.Labels;

/// <summary>
/// Edits single tags (groups) of a tag timeline. The caller holds the timeline's lock.
/// </summary>
public class GroupService
{
    private readonly ITimelineService _timelineService;

    public GroupService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public async Task<Timeline> ChangeGroupColorAsync(Timeline timeline, int[] groupIds, string color, CancellationToken cancellationToken)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, null, cancellationToken).ConfigureAwait(false);
        foreach (var groupId in groupIds)
            if (edit.Get(groupId) is { EntityType: EntityTypes.Group } group)
                edit.Update(group, EntityValues.CreateNonNullValues(KeyValuePair.Create<string, dynamic>("color", color)));
        return await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
    }
}
