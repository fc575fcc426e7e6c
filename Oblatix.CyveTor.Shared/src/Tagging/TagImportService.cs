using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Copies the tagged time of one tag timeline into another. The caller holds the target's lock.
/// </summary>
public class TagImportService
{
    private readonly ITimelineService _timelineService;
    private readonly TagService _tagService;

    public TagImportService(ITimelineService timelineService, TagService tagService)
    {
        _timelineService = timelineService;
        _tagService = tagService;
    }

    /// <summary>
    /// Tags the target with every tagged activity of the source (its tag combination, notes and
    /// time), where it meets time the target already tagged as the mode says. The source is left
    /// as it is.
    /// </summary>
    public async Task<Timeline> ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var sourceEdit = await TimelineEdit.StartAsync(_timelineService, source, null, cancellationToken).ConfigureAwait(false);
        var activities = sourceEdit.OfType(EntityTypes.Activity)
            .Select(activity => (Activity: activity, GroupList: sourceEdit.Get(activity.NewValues?.GetValue<int?>("groupListId") ?? 0)))
            .Where(a => a.GroupList?.EntityType == EntityTypes.GroupList)
            .Select(a => new TagActivityToSave(null,
                TagTimelineEdit.GetTagCombination(sourceEdit, a.GroupList!),
                a.Activity.NewValues!.GetValue<string>("notes"),
                ActivityTimeInterval.FromValues(a.Activity.NewValues)))
            .Where(a => a.TimeInterval != null && a.TagCombination.Length > 0)
            .OrderBy(a => a.TimeInterval!.Start)
            .ToArray();

        if (activities.Length == 0)
            return target;

        var result = await _tagService.SaveAsync(target, activities, tagMode, null, cancellationToken).ConfigureAwait(false);
        return result.UpdatedTimeline;
    }
}
