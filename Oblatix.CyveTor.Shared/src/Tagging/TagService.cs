using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Tags time on a server tag timeline and edits its tags, by appending changes to its change log
/// (see TagTimelineEdit for the entities). The caller holds the timeline's lock.
/// </summary>
public class TagService
{
    private readonly ITimelineService _timelineService;

    public TagService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Tags the time intervals with the tag combination and notes: the activity with the given id
    /// takes the first interval (a new activity when the id is null), and each further interval
    /// becomes a new activity. Other activities are cut out of the tagged time (Overwrite).
    /// </summary>
    public async Task<SaveTagActivityResult> SaveTagActivityAsync(
        Timeline timeline,
        Report? report,
        ActivityReaderResult activitiesBeforeUpdate,
        int? activityId,
        string tagCombination,
        string? notes,
        ActivityTimeInterval?[] timeIntervals,
        string? createdBy,
        CancellationToken cancellationToken)
    {
        var intervals = timeIntervals.OfType<ActivityTimeInterval>().ToArray();
        if (intervals.Length == 0)
            throw new ArgumentException("No valid time interval to tag.");

        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, createdBy, cancellationToken).ConfigureAwait(false);
        var groupList = TagTimelineEdit.EnsureGroupList(edit, tagCombination);

        Change? existing = null;
        if (activityId != null)
        {
            existing = edit.Get(activityId.Value);
            if (existing?.EntityType != EntityTypes.Activity)
                throw new ArgumentException($"Activity {activityId} does not exist.");
        }

        foreach (var interval in intervals)
        foreach (var other in TagTimelineEdit.OverlappingActivities(edit, interval, except: activityId))
            edit.CutOut(other, [(interval.StartLocal, interval.EndLocal)]);

        var savedIds = new List<int>();
        for (var i = 0; i < intervals.Length; i++)
        {
            var values = TagTimelineEdit.ActivityValues(groupList.EntityId, notes, intervals[i]);
            if (i == 0 && existing != null)
            {
                edit.Update(existing, values);
                savedIds.Add(existing.EntityId);
            }
            else
            {
                savedIds.Add(edit.Create(EntityTypes.Activity, values).EntityId);
            }
        }

        var updated = await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
        return new SaveTagActivityResult(updated, TagTimelineEdit.ToReaderResult(edit, updated, savedIds));
    }

    /// <summary>
    /// Saves tagged time ranges as the mode says where they meet time already tagged: Overwrite
    /// cuts the other activities out of the range; FillBlanks tags only the untagged parts;
    /// DoubleTag adds the activity beside the others; Merge tags the overlapping parts with both
    /// tag combinations joined and the rest with the new one.
    /// </summary>
    public async Task<SaveTagActivityResult> SaveAsync(Timeline timeline, TagActivityToSave[] activities, TagMode tagMode,
        string? ownerEmail, CancellationToken cancellationToken)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, ownerEmail, cancellationToken).ConfigureAwait(false);
        var savedIds = new List<int>();

        foreach (var activity in activities.Where(a => a.TimeInterval != null))
        {
            var interval = activity.TimeInterval!;
            var groupList = TagTimelineEdit.EnsureGroupList(edit, activity.TagCombination);
            var overlapping = TagTimelineEdit.OverlappingActivities(edit, interval, except: activity.ActivityId).ToArray();

            var pieces = new List<(ActivityTimeInterval Interval, Change GroupList)>();
            switch (tagMode)
            {
                case TagMode.Overwrite:
                    foreach (var other in overlapping)
                        edit.CutOut(other, [(interval.StartLocal, interval.EndLocal)]);
                    pieces.Add((interval, groupList));
                    break;

                case TagMode.DoubleTag:
                    pieces.Add((interval, groupList));
                    break;

                case TagMode.FillBlanks:
                    pieces.AddRange(Uncovered(interval, overlapping).Select(i => (i, groupList)));
                    break;

                case TagMode.Merge:
                    pieces.AddRange(Uncovered(interval, overlapping).Select(i => (i, groupList)));
                    foreach (var other in overlapping)
                    {
                        var otherInterval = ActivityTimeInterval.FromValues(other.NewValues)!;
                        var otherGroupList = edit.Get(other.NewValues!.GetValue<int?>("groupListId") ?? 0);
                        var merged = otherGroupList == null
                            ? groupList
                            : TagTimelineEdit.EnsureGroupList(edit,
                                TagTimelineEdit.GetTagCombination(edit, otherGroupList) + TagUtil.Separator + activity.TagCombination);
                        var overlap = ActivityTimeInterval.CreateValidOrNull(
                            otherInterval.StartLocal > interval.StartLocal ? otherInterval.Start : interval.Start,
                            otherInterval.EndLocal < interval.EndLocal ? otherInterval.End : interval.End);
                        edit.CutOut(other, [(interval.StartLocal, interval.EndLocal)]);
                        if (overlap != null)
                            edit.Create(EntityTypes.Activity, TagTimelineEdit.ActivityValues(merged.EntityId,
                                other.NewValues.GetValue<string>("notes") ?? activity.Notes, overlap));
                    }
                    break;
            }

            foreach (var (pieceInterval, pieceGroupList) in pieces)
            {
                var values = TagTimelineEdit.ActivityValues(pieceGroupList.EntityId, activity.Notes, pieceInterval);
                if (activity.ActivityId is { } id && edit.Get(id) is { EntityType: EntityTypes.Activity } existing && !savedIds.Contains(id))
                {
                    edit.Update(existing, values);
                    savedIds.Add(id);
                }
                else
                {
                    savedIds.Add(edit.Create(EntityTypes.Activity, values).EntityId);
                }
            }
        }

        var updated = await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
        return new SaveTagActivityResult(updated, TagTimelineEdit.ToReaderResult(edit, updated, savedIds));
    }

    /// <summary>
    /// Deletes the tag combinations and every activity tagged with them.
    /// </summary>
    public async Task<Timeline> DeleteTagListsAsync(Timeline timeline, int[] groupListIds, CancellationToken cancellationToken)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, null, cancellationToken).ConfigureAwait(false);
        DeleteGroupLists(edit, groupListIds);
        return await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the tags, every tag combination holding one of them, and the activities tagged so.
    /// </summary>
    public async Task<Timeline> DeleteTagsAsync(Timeline timeline, int[] groupIds, CancellationToken cancellationToken)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, null, cancellationToken).ConfigureAwait(false);
        DeleteGroupLists(edit, edit.OfType(EntityTypes.GroupList)
            .Where(gl => TagTimelineEdit.GetGroupIds(gl).Intersect(groupIds).Any())
            .Select(gl => gl.EntityId)
            .ToArray());
        foreach (var groupId in groupIds)
            if (edit.Get(groupId) is { EntityType: EntityTypes.Group } group)
                edit.Delete(group);
        return await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gives each tag combination a new name: its activities move to the combination of the new
    /// tags (created when missing). With <paramref name="deleteRenamed"/> the old combination is
    /// deleted once unused; <paramref name="validate"/> refuses names that are no valid combination.
    /// </summary>
    public async Task<Timeline> RenameTagListsAsync(Timeline timeline, Tuple<int, string>[] renames, bool deleteRenamed,
        bool validate, CancellationToken cancellationToken)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, null, cancellationToken).ConfigureAwait(false);
        foreach (var (groupListId, newName) in renames)
        {
            if (validate && !TagUtil.IsValidTagCombinationStrict(newName))
                throw new InvalidTagNameException($"Invalid tag combination '{newName}'.");
            if (edit.Get(groupListId) is not { EntityType: EntityTypes.GroupList } oldList)
                continue;

            var newList = TagTimelineEdit.EnsureGroupList(edit, newName);
            if (newList.EntityId == oldList.EntityId)
                continue;
            foreach (var activity in edit.OfType(EntityTypes.Activity)
                         .Where(a => a.NewValues?.GetValue<int?>("groupListId") == groupListId).ToArray())
                edit.Update(activity, EntityValues.CreateNonNullValues(KeyValuePair.Create<string, dynamic>("groupListId", newList.EntityId)));
            if (deleteRenamed)
                edit.Delete(oldList);
        }
        return await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames the tags (their key and name); with <paramref name="validate"/> an invalid tag is refused.
    /// </summary>
    public async Task<Timeline> RenameTagsAsync(Timeline timeline, int[] groupIds, string newName, bool validate,
        CancellationToken cancellationToken)
    {
        var tag = TagUtil.GetAllSingleTagsInSingleCasing([newName]).SingleOrDefault();
        if (tag == null || (validate && !TagUtil.IsValidTag(newName)))
            throw new InvalidTagNameException($"Invalid tag '{newName}'.");

        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, null, cancellationToken).ConfigureAwait(false);
        foreach (var groupId in groupIds)
            if (edit.Get(groupId) is { EntityType: EntityTypes.Group } group)
                edit.Update(group, EntityValues.CreateNonNullValues(
                    KeyValuePair.Create<string, dynamic>("key", tag), KeyValuePair.Create<string, dynamic>("name", tag)));
        return await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the colors of tag combinations, and of tags with whether their color is skipped.
    /// </summary>
    public async Task<Timeline> ChangeTagListsColorAsync(Timeline timeline, IReadOnlyDictionary<int, string> groupListColors,
        IReadOnlyDictionary<int, Tuple<string, bool>> groupColors, CancellationToken cancellationToken)
    {
        var edit = await TimelineEdit.StartAsync(_timelineService, timeline, null, cancellationToken).ConfigureAwait(false);
        foreach (var (groupListId, color) in groupListColors)
            if (edit.Get(groupListId) is { EntityType: EntityTypes.GroupList } groupList)
                edit.Update(groupList, EntityValues.CreateNonNullValues(KeyValuePair.Create<string, dynamic>("color", color)));
        foreach (var (groupId, (color, skipColor)) in groupColors)
            if (edit.Get(groupId) is { EntityType: EntityTypes.Group } group)
                edit.Update(group, EntityValues.CreateNonNullValues(
                    KeyValuePair.Create<string, dynamic>("color", color), KeyValuePair.Create<string, dynamic>("skipColor", skipColor)));
        return await edit.SaveAsync(_timelineService, cancellationToken).ConfigureAwait(false);
    }

    private static void DeleteGroupLists(TimelineEdit edit, int[] groupListIds)
    {
        foreach (var activity in edit.OfType(EntityTypes.Activity)
                     .Where(a => a.NewValues?.GetValue<int?>("groupListId") is { } id && groupListIds.Contains(id)).ToArray())
            edit.Delete(activity);
        foreach (var groupListId in groupListIds)
            if (edit.Get(groupListId) is { EntityType: EntityTypes.GroupList } groupList)
                edit.Delete(groupList);
    }

    /// <summary>
    /// The parts of the interval that none of the activities covers.
    /// </summary>
    private static IEnumerable<ActivityTimeInterval> Uncovered(ActivityTimeInterval interval, IEnumerable<Change> activities)
    {
        var pieces = new List<ActivityTimeInterval> { interval };
        foreach (var covered in activities.Select(a => ActivityTimeInterval.FromValues(a.NewValues)).OfType<ActivityTimeInterval>())
        {
            pieces = pieces.SelectMany(p =>
            {
                if (covered.EndLocal <= p.StartLocal || covered.StartLocal >= p.EndLocal)
                    return [p];
                return new[]
                {
                    covered.StartLocal > p.StartLocal ? ActivityTimeInterval.CreateValidOrNull(p.Start, p.Start + (covered.StartLocal - p.StartLocal)) : null,
                    covered.EndLocal < p.EndLocal ? ActivityTimeInterval.CreateValidOrNull(p.End - (p.EndLocal - covered.EndLocal), p.End) : null,
                }.OfType<ActivityTimeInterval>();
            }).ToList();
        }
        return pieces;
    }
}
