using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// Turns report activities back into change log entity values, as clients know them.
/// </summary>
public static class ActivityReportEntityTranslator
{
    public static EntityValues CreateActivityValues(ActivityReportActivity activity)
    {
        var values = new List<KeyValuePair<string, object?>>();
        foreach (var (key, value) in activity.Other ?? new Dictionary<string, object?>())
            values.Add(KeyValuePair.Create(key, value));

        values.Add(KeyValuePair.Create<string, object?>("name", activity.Name));
        if (activity.GroupId != null)
            values.Add(KeyValuePair.Create<string, object?>("groupId", activity.GroupId));
        if (activity.GroupListId != null)
            values.Add(KeyValuePair.Create<string, object?>("groupListId", activity.GroupListId));
        if (activity.IsActive != null)
            values.Add(KeyValuePair.Create<string, object?>("isActive", activity.IsActive));
        if (activity.Notes != null)
            values.Add(KeyValuePair.Create<string, object?>("notes", activity.Notes));
        if (activity.RelatedActivityId != null)
            values.Add(KeyValuePair.Create<string, object?>("relatedActivityId", activity.RelatedActivityId));

        var interval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (interval != null)
        {
            var field = interval.CreateFieldValue();
            values.Add(KeyValuePair.Create<string, object?>(field.Key, (object?)field.Value));
        }

        return new EntityValues(values.Where(v => v.Value != null));
    }
}

/// <summary>
/// Turns report folders, groups and group lists back into change log entity values.
/// </summary>
public static class ReportEntityTranslator
{
    public static EntityValues CreateFolderValues(ReportFolder folder) => Create(folder.Other,
        ("key", folder.Key), ("name", folder.Name), ("color", folder.Color));

    public static EntityValues CreateGroupValues(ReportGroup group) => Create(group.Other,
        ("key", group.Key), ("name", group.Name), ("color", group.Color), ("skipColor", group.SkipColor ? true : null),
        ("icon16", group.Icon16), ("icon32", group.Icon32), ("folderId", group.FolderId));

    public static EntityValues CreateGroupListValues(ReportGroupList groupList) => Create(groupList.Other,
        ("color", groupList.Color), ("groupIds", groupList.GroupIds));

    private static EntityValues Create(Dictionary<string, object?>? other, params (string Key, object? Value)[] values)
    {
        var all = (other ?? new Dictionary<string, object?>())
            .Select(kv => KeyValuePair.Create(kv.Key, kv.Value))
            .Concat(values.Select(v => KeyValuePair.Create(v.Key, v.Value)))
            .Where(v => v.Value != null);
        return new EntityValues(all);
    }
}
