using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// One activity of a timeline's report, with its group (application, document, ...) or group list
/// (tag combination) and the report timeline it belongs to. Times carry the activity's own UTC
/// offset.
/// </summary>
public class ActivityReportActivity
{
    public int ReportId { get; set; }
    public int ActivityId { get; set; }
    public string? Name { get; set; }
    public int? GroupId { get; set; }
    public int? CommonGroupId { get; set; }
    public int? GroupListId { get; set; }
    public int? CommonGroupListId { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsBillable { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public string? Notes { get; set; }
    public int? RelatedActivityId { get; set; }
    public string? SourceId { get; set; }
    public long? CurrentChangeSequence { get; set; }
    public int? CurrentChangeRandomValue { get; set; }
    public Dictionary<string, object?>? Other { get; set; }

    public ReportGroup? Group { get; set; }
    public ReportGroupList? GroupList { get; set; }
    public ReportTimeline Timeline { get; set; } = new();

    public string TimelineKey => Timeline.TimelineKey;
    public string TimelinePublishKey => Timeline.PublishKey;

    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>
    /// The hover text of the activity on a timeline: a tag activity shows its tag combination
    /// without labels, after the translated word "tag" when there is a translation; any other
    /// activity its name with its group (application, document, ...) in brackets when they differ.
    /// </summary>
    public string GetTooltipDescription(string schema, ITranslation? translation)
    {
        if (schema == ChangeLogSchemas.Tag.Type.Name || schema == ChangeLogSchemas.AutoTag.Type.Name)
        {
            var tags = TagUtil.GetTagCombinationDisplayName(GroupList?.Name ?? Name);
            return translation == null ? tags : $"{translation.Translate("tag")}: {tags}";
        }

        var groupName = Group?.Name;
        if (string.IsNullOrEmpty(Name))
            return groupName ?? string.Empty;
        return string.IsNullOrEmpty(groupName) || groupName == Name ? Name : $"{Name} ({groupName})";
    }

    /// <summary>
    /// The text of the activity's details: its notes (after the translated word "notes" when there
    /// is a translation) when it has any, otherwise its name (or its group's name).
    /// </summary>
    public string GetDetailsDescription(ITranslation? translation) =>
        string.IsNullOrEmpty(Notes)
            ? Name ?? Group?.Name ?? GroupList?.Name ?? string.Empty
            : translation == null ? Notes : $"{translation.Translate("notes")}: {Notes}";

    /// <summary>
    /// Builds an offset time from the local and UTC times stored in the report.
    /// </summary>
    public static DateTimeOffset ToOffsetTime(DateTime localTime, DateTime utcTime)
    {
        var offset = TimeSpan.FromMinutes(Math.Round((localTime - utcTime).TotalMinutes));
        if (offset < TimeSpan.FromHours(-14) || offset > TimeSpan.FromHours(14))
            offset = TimeSpan.Zero;
        return new DateTimeOffset(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), offset);
    }
}
