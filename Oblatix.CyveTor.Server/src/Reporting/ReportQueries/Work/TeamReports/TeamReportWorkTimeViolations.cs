/*
 * Carries one row of team work-time figures: a display name, a day count and three durations.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamReportWorkTimeViolations(string DisplayName, int Days, TimeSpanSeconds ActualWorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds Difference);
