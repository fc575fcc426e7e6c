namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// How a report's rows are grouped. The web app sends the number: 2 groups by user (the mails'
/// report links say groupBy=2, and the start-end report reads user ids from groups 2 and 3).
/// </summary>
public enum GroupByUnit
{
    None = 0,
    Team = 1,
    User = 2,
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
