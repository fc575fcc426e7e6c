using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// The report group types the productivity reports read: applications, and web sites (which the
/// productivity area calls categories of documents).
/// </summary>
public static class ProductivityReportGroup
{
    public static class ReportGroupTypes
    {
        public const ReportGroupType Application = ReportGroupType.Application;
        public const ReportGroupType Category = ReportGroupType.Web;
    }
}

/// <summary>
/// A common group as the productivity reports need it.
/// </summary>
public record ProductivityReportCommonGroup(int CommonGroupId, ReportGroupType ReportGroupType, string GroupKey);

/// <summary>
/// One activity time as the productivity reports need it.
/// </summary>
public record ProductivityReportActivity(int CommonGroupId, DateTimeSeconds StartTime, DateTimeSeconds EndTime);

/// <summary>
/// Seconds of one common group in one hour of one timeline's report.
/// </summary>
public record TimelineHourGroupTime(string TimelinePublishKey, int CommonGroupId, DateTimeSeconds Hour, double TotalSeconds);

/// <summary>
/// First and last activity times (local) of one timeline's report; only reports with activities
/// have one.
/// </summary>
public record TimelineActivitySummary(string TimelinePublishKey, DateTime FirstActivityStartTime, DateTime LastActivityEndTime);

/// <summary>
/// When an activity of a report happened and whether it was active.
/// </summary>
public record ActivityTime(string TimelinePublishKey, int? GroupId, int? CommonGroupId, bool IsActive, DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    public string? Name { get; init; }
}
