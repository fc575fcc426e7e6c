namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.Usage;

/// <summary>
/// The weekdays and clock hours a group's detail list is limited to; null does not limit.
/// </summary>
public record UsageSingleGetDetailsQuery(DayOfWeek[]? DaysOfWeek, int[]? HoursOfDay);
