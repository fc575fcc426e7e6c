/*
 * Turns a team start/end violation into display strings for the range mail, giving the
 * late-arrival and early-leave counts as text.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeStartEndViolationModel(string DisplayName, string LateArrival, string EarlyLeave)
{
    /// <summary>
    /// A zero count becomes a dash, so 0 late arrivals and 3 early leaves give "-" and "3".
    /// </summary>
    public static TeamReportRangeStartEndViolationModel Create(TeamReportStartEndViolations violation) =>
        new(violation.DisplayName, violation.LateArrivals is 0 ? "-" : violation.LateArrivals.ToString(), violation.EarlyLeaves is 0 ? "-" : violation.EarlyLeaves.ToString());
}
