namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// How a report's rows are grouped. The web app sends the number. A single total of everything
/// (All) is what the callers also ask for as None, SingleTotal, Day or the default.
/// </summary>
public enum GroupByUnit
{
    All = 0,
    None = All,
    SingleTotal = All,
    Day = All,
    User = 1,
    Team = 2,
    Device = 3,
    Week = 5,
    Group = 6,
    Time = 7,
    ByUser = 10,
    ByGroup = 11,
    ByCategory = 12,
}
