using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// The entities of a tag timeline: each tag is a group (values "key" and "name"), each tag
/// combination a group list (value "groupIds", the tags in order), and each tagged time range an
/// activity (values "groupListId", "timeInterval" and "notes").
/// </summary>
internal static class TagTimelineEdit
{
    public static Change? FindGroup(TimelineEdit edit, string tag) =>
        edit.OfType(EntityTypes.Group).FirstOrDefault(g =>
            string.Equals(g.NewValues?.GetValue<string>("key"), tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The group list of the combination, created with its groups when missing.
    /// </summary>
    public static Change EnsureGroupList(TimelineEdit edit, string tagCombination)
    {
        var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination);
        if (tags.Length == 0)
            throw new InvalidTagNameException($"Invalid tag combination '{tagCombination}'.");

        var groupIds = tags
            .Select(tag => FindGroup(edit, tag)
                           ?? edit.Create(EntityTypes.Group, EntityValues.CreateNonNullValues(
                               KeyValuePair.Create<string, dynamic>("key", tag),
                               KeyValuePair.Create<string, dynamic>("name", tag))))
            .Select(g => g.EntityId)
            .ToArray();

        return edit.OfType(EntityTypes.GroupList).FirstOrDefault(gl =>
                   (gl.NewValues?.GetValue<int[]>("groupIds") ?? []).SequenceEqual(groupIds))
               ?? edit.Create(EntityTypes.GroupList, EntityValues.CreateNonNullValues(
                   KeyValuePair.Create<string, dynamic>("groupIds", groupIds)));
    }

    public static int[] GetGroupIds(Change groupList) => groupList.NewValues?.GetValue<int[]>("groupIds") ?? [];

    public static string GetTagCombination(TimelineEdit edit, Change groupList) =>
        GetGroupIds(groupList)
            .Select(id => edit.Get(id)?.NewValues?.GetValue<string>("key"))
            .OfType<string>()
            .GetDisplayKey();

    public static EntityValues ActivityValues(int groupListId, string? notes, ActivityTimeInterval interval) =>
        new EntityValues(new Dictionary<string, object>
            {
                { "groupListId", groupListId },
                { "isActive", true },
            })
            .Merge(EntityValues.CreateNonNullValues(interval.CreateFieldValue()))
            .Merge(new EntityValues([new KeyValuePair<string, object?>("notes", notes)]));

    public static IEnumerable<Change> OverlappingActivities(TimelineEdit edit, ActivityTimeInterval interval, int? except = null) =>
        edit.OfType(EntityTypes.Activity)
            .Where(a => a.EntityId != except)
            .Where(a => ActivityTimeInterval.FromValues(a.NewValues) is { } i &&
                        i.StartLocal < interval.EndLocal && interval.StartLocal < i.EndLocal)
            .OrderBy(a => a.EntityId)
            .ToArray();

    /// <summary>
    /// The activities as the activity report shows them, with their tag combinations.
    /// </summary>
    public static ActivityReaderResult ToReaderResult(TimelineEdit edit, Timeline timeline, IEnumerable<int> activityIds)
    {
        var result = new ActivityReaderResult();
        var reportTimeline = new ReportTimeline
        {
            TimelineKey = timeline.TimelineKey,
            PublishKey = timeline.PublishKey,
            Name = timeline.Name,
            SchemaName = timeline.Schema.Type.Name,
            OwnerId = timeline.OwnerId,
            EnvironmentId = timeline.EnvironmentId,
        };

        foreach (var activityId in activityIds.Distinct())
        {
            var activity = edit.Get(activityId);
            var interval = ActivityTimeInterval.FromValues(activity?.NewValues);
            if (activity == null || interval == null)
                continue;

            var groupListId = activity.NewValues!.GetValue<int?>("groupListId");
            var groupList = groupListId == null ? null : edit.Get(groupListId.Value);
            var groups = groupList == null
                ? []
                : GetGroupIds(groupList).Select(edit.Get).OfType<Change>().Select(ToReportGroup).ToArray();
            var name = groups.Select(g => g.Key).GetDisplayKey();

            result.Add(new ActivityReportActivity
            {
                ActivityId = activity.EntityId,
                Name = name,
                GroupListId = groupListId,
                IsActive = activity.NewValues.GetValue<bool?>("isActive") ?? true,
                IsBillable = TagLabels.IsBillable(name),
                StartTime = interval.Start,
                EndTime = interval.End,
                Notes = activity.NewValues.GetValue<string>("notes"),
                CurrentChangeSequence = activity.ChangeId.Sequence,
                CurrentChangeRandomValue = activity.ChangeId.RandomValue,
                Timeline = reportTimeline,
                GroupList = groupList == null
                    ? null
                    : new ReportGroupList
                    {
                        GroupListId = groupList.EntityId,
                        Key = name,
                        Name = name,
                        Color = groupList.NewValues?.GetValue<string>("color"),
                        IsBillable = TagLabels.IsBillable(name),
                        GroupIds = groups.Select(g => g.GroupId).ToArray(),
                        Groups = groups,
                    },
            });
        }

        return result;
    }

    private static ReportGroup ToReportGroup(Change group) => new()
    {
        GroupId = group.EntityId,
        Key = group.NewValues?.GetValue<string>("key") ?? "",
        Name = group.NewValues?.GetValue<string>("name"),
        Color = group.NewValues?.GetValue<string>("color"),
        SkipColor = group.NewValues?.GetValue<bool?>("skipColor") ?? false,
        IsBillable = string.Equals(group.NewValues?.GetValue<string>("key"), TagLabels.Billable, StringComparison.OrdinalIgnoreCase),
    };
}
