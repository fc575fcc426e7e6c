using System.Dynamic;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// An activity as a legacy (V2) device knows it: ids are the device's source ids, and its
/// schema's own values are in TextData (XML).
/// </summary>
public partial class ActivityResource
{
    public string ActivityId { get; set; } = null!;
    public string? DisplayName { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public string? GroupId { get; set; }
    public string? GroupListId { get; set; }
    public bool IsActive { get; set; } = true;
    public string? TextData { get; set; }

    /// <summary>
    /// The legacy form of a report activity: ids are source ids where the entity has one, else its
    /// number; notes, the related activity and the schema's other values go into TextData.
    /// </summary>
    public static ActivityResource Create(string schemaName, ActivityReportActivity activity,
        Dictionary<int, ReportGroup> groups, Dictionary<int, ReportGroupList> groupLists)
    {
        return new ActivityResource
        {
            ActivityId = activity.SourceId ?? activity.ActivityId.ToString(),
            DisplayName = activity.Name,
            StartTime = activity.StartTime,
            EndTime = activity.EndTime,
            GroupId = activity.GroupId is { } groupId ? groups.GetValueOrDefault(groupId)?.SourceId ?? groupId.ToString() : null,
            GroupListId = activity.GroupListId is { } groupListId ? groupLists.GetValueOrDefault(groupListId)?.SourceId ?? groupListId.ToString() : null,
            IsActive = activity.IsActive ?? true,
            TextData = LegacyEntityTextDataHelper.GetTextDataFromActivity(schemaName, EntityTypes.Activity, activity.RelatedActivityId,
                activity.Notes, ToExpando(activity.Other)),
        };
    }

    internal static ExpandoObject? ToExpando(Dictionary<string, object?>? values)
    {
        if (values == null || values.Count == 0)
            return null;
        var expando = new ExpandoObject();
        var dictionary = (IDictionary<string, object?>)expando;
        foreach (var (key, value) in values)
            if (value != null)
                dictionary[key] = value;
        return expando;
    }
}
