namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// How a report's rows are grouped. The web app sends the number.
/// </summary>
public enum GroupByUnit
{
    None = 0,
    User = 1,
    Team = 2,
    Device = 3,
    Day = 4,
    Week = 5,
    Group = 6,
    Time = 7,
    All = 8,
    SingleTotal = 9,
    ByUser = 10,
    ByGroup = 11,
    ByCategory = 12,
}
