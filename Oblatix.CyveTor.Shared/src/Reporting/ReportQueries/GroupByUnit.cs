namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// How a report's rows are grouped. The web app sends the number: 2 groups by user (the mails'
/// report links say groupBy=2, and the start-end report reads user ids from groups 2 and 3). A
/// single total of everything (All) is what the callers also ask for as None, SingleTotal, Day or
/// the default. The attendance reports ask for the same groupings as ByUser, ByGroup (a team, as the
/// leave reports read it) and ByCategory (a user's device: group ids "user;environment").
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
    Group = Team,
    Time = 7,
    ByUser = User,
    ByGroup = Team,
    ByCategory = Device,
}
