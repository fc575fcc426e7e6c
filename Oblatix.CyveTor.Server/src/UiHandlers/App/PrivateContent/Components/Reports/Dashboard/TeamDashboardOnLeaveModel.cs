/*
 * Turns a report entry for a user on leave into a dashboard record that keeps only the leave name
 * and description.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardOnLeaveModel(string LeaveName, string Description)
{
    public static TeamDashboardOnLeaveModel Create(TeamReportUserOnLeave onLeave) =>
        new TeamDashboardOnLeaveModel(onLeave.LeaveName, onLeave.Description);
}
