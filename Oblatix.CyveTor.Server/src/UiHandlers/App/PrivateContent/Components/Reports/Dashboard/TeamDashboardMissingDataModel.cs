/*
 * Maps a report entry, naming someone and how many days of data they lack, into a dashboard
 * display record.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardMissingDataModel(string DisplayName, int Days)
{
    public static TeamDashboardMissingDataModel Create(TeamReportMissingData missingData) =>
        new TeamDashboardMissingDataModel(missingData.DisplayName, missingData.Days);
}
