namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// How a group-time table is keyed: by hour of each day, or (Year) by year, hour of day and
/// weekday, which needs a DayOfWeek column.
/// </summary>
public record ActivityReportTimeTableRule(ActivityReportTimeGrouping TimeGrouping, bool ContainsDayOfWeekColumn)
{
    public static readonly ActivityReportTimeTableRule Day = new(ActivityReportTimeGrouping.Day, false);
    public static readonly ActivityReportTimeTableRule Year = new(ActivityReportTimeGrouping.Year, true);

    public static readonly ActivityReportTimeTableRule[] All = [Day, Year];
}
