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
    public bool IsBillable { get; set; }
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
