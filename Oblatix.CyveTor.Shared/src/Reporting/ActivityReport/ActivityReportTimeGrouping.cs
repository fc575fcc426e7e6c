namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// Granularity of a group-time table: per hour of each day, or per hour of day and weekday summed
/// over each year.
/// </summary>
public enum ActivityReportTimeGrouping
{
    Day,
    Year,
}
