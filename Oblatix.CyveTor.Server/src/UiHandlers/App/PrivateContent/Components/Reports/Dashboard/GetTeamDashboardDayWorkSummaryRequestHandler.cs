/*
 * Builds the team dashboard's day work summary for an authenticated UI request. The handler clamps
 * the current period to the client's date and loads the team report for the current and previous
 * periods. It then maps the period comparison and the summary lists (start/end violations, work
 * time violations, leaves, missing data, upcoming leaves) into response models. Dashboard settings
 * come from the productivity assignments and the global app settings.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

/// <summary>
/// UserIds arrive as strings but must be integer text, because the handler parses each one with
/// int.Parse.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetTeamDashboardDayWorkSummaryRequest(
    DateOnly CurrentPeriodFrom,
    DateOnly CurrentPeriodTo,
    DateOnly PreviousPeriodFrom,
    DateOnly PreviousPeriodTo,
    int? TeamId,
    string[] UserIds) : IRequest<GetTeamDashboardDayWorkSummaryResponse>;

public record GetTeamDashboardDayWorkSummaryResponse(
    TeamDashboardDayWorkSummaryPeriodicalComparisonModel PeriodicalComparisonData,
    TeamDashboardStartEndViolationsModel[] StartEndViolations,
    TeamDashboardWorkTimeViolationsModel[] WorkTimeViolations,
    TeamDashboardOnLeaveModel[] UsersOnLeave,
    TeamDashboardMissingDataModel[] UsersMissingData,
    TeamDashboardUpcomingLeavesModel[] UpcomingLeaves,
    TeamDashboardSettingsModel Settings)
{
    /// <summary>
    /// Returned when no report exists: every collection and the comparison are null, and all three
    /// settings flags are false, so clients must handle nulls here.
    /// </summary>
    public static GetTeamDashboardDayWorkSummaryResponse Empty => new GetTeamDashboardDayWorkSummaryResponse(
        PeriodicalComparisonData: null!,
        StartEndViolations: null!,
        WorkTimeViolations: null!,
        UsersOnLeave: null!,
        UsersMissingData: null!,
        UpcomingLeaves: null!,
        Settings: new TeamDashboardSettingsModel(false, false, false));
}

public class GetTeamDashboardDayWorkSummaryRequestHandler(
    TeamDayWorkSummaryReportReader teamDayWorkSummaryReportReader,
    IClientContextAccessor clientContextAccessor,
    ProductivityAssignmentsReader productivityAssignmentsReader,
    GlobalAppSettings globalAppSettings)
    : IRequestHandler<GetTeamDashboardDayWorkSummaryRequest, GetTeamDashboardDayWorkSummaryResponse>
{
    private readonly TeamDayWorkSummaryReportReader _teamDayWorkSummaryReportReader = teamDayWorkSummaryReportReader;
    private readonly IClientContextAccessor _clientContextAccessor = clientContextAccessor;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader = productivityAssignmentsReader;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public async Task<GetTeamDashboardDayWorkSummaryResponse> Handle(GetTeamDashboardDayWorkSummaryRequest request,
        CancellationToken cancellationToken)
    {
        // The client context's time as a DateOnly; it caps the current period and is also passed
        // to the report reader as its first argument.
        var currentIntervalBeforeToday = _clientContextAccessor.Context.Time.ToDateOnly();
        // The end is cut to today only when the period strictly spans today. For example, with
        // today the 10th and a period from the 1st to the 31st, the end becomes the 10th. A period
        // starting today, or ending on or before today, keeps its requested end.
        var currentIntervalTo = request.CurrentPeriodTo > currentIntervalBeforeToday &&
                                request.CurrentPeriodFrom < currentIntervalBeforeToday
            ? currentIntervalBeforeToday
            : request.CurrentPeriodTo;

        var report = await _teamDayWorkSummaryReportReader.GetTeamReport(
            currentIntervalBeforeToday,
            new CyveTor.Shared.Intervals.Interval<DateOnly>(request.CurrentPeriodFrom, currentIntervalTo),
            new CyveTor.Shared.Intervals.Interval<DateOnly>(request.PreviousPeriodFrom, request.PreviousPeriodTo),
            request.TeamId,
            request.UserIds.Select(int.Parse).ToArray(),
            cancellationToken).ConfigureAwait(false);

        // The reader can return null, and in that case no further lookups run, so the settings are
        // not read.
        if (report == null)
            return GetTeamDashboardDayWorkSummaryResponse.Empty;

        var periodComparison = report.GetComparison();
        var periodComparisonCurrentPeriod =
            TeamDashboardDayWorkSummaryPeriodicalComparisonPeriodModel.Create(periodComparison.CurrentPeriod);
        var periodComparisonPreviousPeriod =
            TeamDashboardDayWorkSummaryPeriodicalComparisonPeriodModel.Create(periodComparison.PreviousPeriod);

        var data = new TeamDashboardDayWorkSummaryPeriodicalComparisonModel(
            periodComparisonCurrentPeriod,
            periodComparisonPreviousPeriod);
        // Each summary list is projected one-to-one through its model's Create method and
        // materialized, so the response holds arrays rather than lazy queries.
        var activeData = report.GetTeamReportSummary();
        var startHourRuleViolations = activeData.StartEndViolations
            .Select(TeamDashboardStartEndViolationsModel.Create)
            .ToArray();

        var workTimeViolations = activeData.WorkTimeViolations
            .Select(TeamDashboardWorkTimeViolationsModel.Create)
            .ToArray();

        var usersOnLeave = activeData.UsersOnLeave
            .Select(TeamDashboardOnLeaveModel.Create)
            .ToArray();

        var usersMissingData = activeData.MissingData
            .Select(TeamDashboardMissingDataModel.Create)
            .ToArray();

        var upcomingLeaves = activeData.UpcomingLeaves
            .Select(TeamDashboardUpcomingLeavesModel.Create)
            .ToArray();

        // The settings flags tell the dashboard whether productivity levels and categories have
        // been defined and whether workplaces are enabled in the current global settings snapshot.
        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        var teamDashboardSettings = new TeamDashboardSettingsModel(
            productivityAssignments.IsProductivityDefined,
            productivityAssignments.IsCategoriesDefined,
            _globalAppSettings.GetSnapshot().GetWorkplaceEnabled());

        return new GetTeamDashboardDayWorkSummaryResponse(
            data,
            startHourRuleViolations,
            workTimeViolations,
            usersOnLeave,
            usersMissingData,
            upcomingLeaves,
            teamDashboardSettings);
    }
}
