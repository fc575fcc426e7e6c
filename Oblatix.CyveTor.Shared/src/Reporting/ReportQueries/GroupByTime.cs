namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// The time bucket of a by-time report. The web app sends the number.
/// </summary>
public enum GroupByTime
{
    Day = 0,
    Week = 1,
    Month = 2,
    Year = 3,
}
