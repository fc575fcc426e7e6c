namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// How a report's rows are grouped. The web app sends the number: 2 groups by user (the mails'
/// report links say groupBy=2, and the start-end report reads user ids from groups 2 and 3). A
/// single total of everything (All) is what the callers also ask for as None, SingleTotal, Day or
/// the default.
/// </summary>
public enum GroupByUnit
{
    All = 0,
    None = All,
    SingleTotal = All,
    Day = All,
    Team = 1,
    User = 2,
    Device = 3,
    Week = 5,
    Group = 6,
    Time = 7,
    ByUser = 10,
    ByGroup = 11,
    ByCategory = 12,
}
