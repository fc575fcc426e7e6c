/*
 * Serves the group picker from top-groups report data. The handler first checks that the caller
 * may edit client settings. It then maps the picker group type to a report group type and builds a
 * common report query through the analytics service. It asks the top-groups report for up to 1000
 * groups with no From or To date, on all days of the week. The results become picker entries, with
 * hours converted to whole seconds and sorted by total time, largest first. Log entries mark each
 * stage, and the closing entry is written even when a step throws.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.ClientSettings.GroupPicker;

public class GetGroupsForPickerRequestHandler : IRequestHandler<GetGroupsForPickerRequest, GetGroupsForPickerResponse>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ILogger<GetGroupsForPickerRequestHandler> _logger;
    /// <summary>
    /// Builds the common report query that _topGroupsReports then runs.
    /// </summary>
    private readonly AnalyticsService _analyticsService;
    private readonly TopGroupsReports _topGroupsReports;

    public GetGroupsForPickerRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        ILogger<GetGroupsForPickerRequestHandler> logger,
        AnalyticsService analyticsService,
        TopGroupsReports topGroupsReports)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _logger = logger;
        _analyticsService = analyticsService;
        _topGroupsReports = topGroupsReports;
    }

    public async Task<GetGroupsForPickerResponse> Handle(
        GetGroupsForPickerRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Request started");
            // Checked before any report work starts; the operation required is client-settings
            // editing, not general settings.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditClientSettings);

            _logger.LogInformation("Get top groups started");

            // This value is passed to the query as MaxResultCount.
            const int maxGroupsToSearch = 1000;

            // Only three picker types are mapped; any other value, including an undefined enum
            // number, throws, so a new picker type needs a case here.
            var reportGroupType = request.GroupType switch
            {
                PickerGroupType.Application => ReportGroupType.Application,
                PickerGroupType.WebSite => ReportGroupType.Web,
                PickerGroupType.Document => ReportGroupType.Document,
                _ => throw new InvalidOperationException("Report group type does not exists")
            };

            _logger.LogInformation("Create query started");

            // Team and team-member values are passed as null, so the report group type is the only
            // input taken from the request.
            CommonReportQuery commonReportQuery = await _analyticsService.CreateReportQueryAsync(
                reportGroupType,
                teamId: null,
                teamMembersValues: null,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Create query ended");

            TopGroupsReportsResult topGroupReportsResults = await _topGroupsReports.GetAsync(
                new GetTopGroupsQuery(
                    From: default(Date?),
                    To: default(Date?),
                    DaysOfWeek: DaysOfWeek.All,
                    HoursOfDay: null,
                    MaxResultCount: maxGroupsToSearch,
                    Filter: null,
                    CommonReportQuery: commonReportQuery),
                cancellationToken: cancellationToken);

            // Hours are multiplied by 3600 and truncated by the long cast, so 1.5 hours gives 5400
            // seconds and 0.0003 hours (1.08 s) gives 1 second. Sorting runs after this
            // conversion, and because OrderByDescending is stable, groups with equal whole seconds
            // keep the report's order.
            var groups = topGroupReportsResults.GroupReportResults
                .Select(group => new GroupsPickerGroup(
                    group.Name,
                    group.Key,
                    TimeSpanSeconds.FromSeconds((long)((group.TotalHours) * 3600)),
                    group.Color))
                .OrderByDescending(x => x.TotalTime)
                .ToArray();

            _logger.LogInformation("Get all groups ended");

            return new GetGroupsForPickerResponse(groups);
        }
        finally
        {
            // Runs on success and on any exception, including a failed authorization check or an
            // unmapped group type.
            _logger.LogInformation("Request ended");
        }
    }
}
