/*
 * Defines immutable positional records that carry a team report's results over a date range, with
 * the summary record grouping arrays of per-user entries.
 */
using Oblatix.CyveTor.Server.Database;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

/// <summary>
/// Office and remote shares of work location, held as whole-number percentages.
/// </summary>
public record TeamReportPeriodWorkplace(int OfficePct, int RemotePct);

/// <summary>
///     Summary for users with late starts or early ends
/// </summary>
public record TeamReportStartEndViolations(string DisplayName, int LateArrivals, int EarlyLeaves);

public record TeamRangeReportSummary(
    TeamReportUpcomingLeave[] UpcomingLeaves,
    TeamReportWorkTimeViolations[] WorkTimeViolations,
    TeamReportStartEndViolations[] StartEndViolations,
    TeamReportUserOnLeave[] UsersOnLeave,
    TeamReportMissingData[] MissingData);

/// <summary>
/// TotalTime is carried as preformatted text, next to an integer usage percentage.
/// </summary>
public record TeamReportTopCategory(string Name, string Color, int UsagePct, string TotalTime);

public record TeamReportUpcomingLeave(string DisplayName, string FromTo, string LeaveTypeName, string LeaveTypeColor);

public record TeamReportUserOnLeave(string LeaveName, string Description, string LeaveTypeColor);
