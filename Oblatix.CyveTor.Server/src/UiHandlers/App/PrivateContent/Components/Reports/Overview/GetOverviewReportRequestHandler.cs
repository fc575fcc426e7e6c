/*
 * Builds the per-user overview report for one day, defaulting to the client's current date. It
 * reads settings from one snapshot, fetches each user's last active time and daily work summaries
 * from the earlier of the week start and month start up to that day, and maps summaries to user
 * records by id. These are combined with running stopwatch states, expected presence and hours,
 * and translations into user models. The models are returned sorted by display name.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.ClientStates;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;

public class GetOverviewReportRequestHandler
    : IRequestHandler<GetOverviewReportRequest, GetOverviewReportResponse>
{
    private readonly AnalyticsService _analyticsService;
    private readonly LastActiveTimeReport _lastActiveTimeReport;
    private readonly ClientStateContainer _clientStateContainer;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;
    private readonly IClientContextAccessor _clientContextAccessor;

    public GetOverviewReportRequestHandler(
        AnalyticsService analyticsService,
        LastActiveTimeReport lastActiveTimeReport,
        ClientStateContainer clientStateContainer,
        GlobalAppSettings globalAppSettings,
        TimelineFilterFactory timelineFilterFactory,
        DayWorkSummaryReader dayWorkSummaryReader,
        IUserDatabase userDatabase,
        TranslationCache translationCache,
        IClientContextAccessor clientContextAccessor)
    {
        _analyticsService = analyticsService;
        _lastActiveTimeReport = lastActiveTimeReport;
        _clientStateContainer = clientStateContainer;
        _globalAppSettings = globalAppSettings;
        _timelineFilterFactory = timelineFilterFactory;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _userDatabase = userDatabase;
        _translationCache = translationCache;
        _clientContextAccessor = clientContextAccessor;
    }

    public async Task<GetOverviewReportResponse> Handle(
        GetOverviewReportRequest request,
        CancellationToken cancellationToken)
    {
        // The client's clock, reduced to a date, serves both as the default day and as the "now"
        // passed to the model builder.
        var now = _clientContextAccessor.Context.Time.ToDateOnly();
        var dayDate = request.DayDate ?? now;
        // Every setting used below is read from this single snapshot.
        var snapshot = _globalAppSettings.GetSnapshot();

        var firstDayOfWeek = snapshot.GetGeneralFirstDayOfWeek();

        var weekStart = dayDate.WeekStart(firstDayOfWeek);
        var monthStart = dayDate.MonthStart();
        // One fetch must cover both the week and the month, so it starts at whichever boundary is
        // earlier. For example, with a week start on the 30th of the prior month and a month start
        // on the 1st, fetching starts on the 30th. Later in the month the 1st wins.
        var fetchStartDay = weekStart < monthStart ? weekStart : monthStart;

        var connectionReportTypes = _analyticsService.GetActiveTimeReportGroupTypes();

        var reportQuery = await _analyticsService.CreateReportQueryAsync(
            connectionReportTypes,
            request.TeamId,
            request.UserIds,
            cancellationToken);

        // Reuses the team and user scope of the report query, grouped per user.
        var lastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(
            GroupByUnit.User,
            reportQuery);

        var lastActiveByUser = await _lastActiveTimeReport.GetAsync(lastActiveTimeQuery, cancellationToken);

        var expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(snapshot);
        var expectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(snapshot);
        var workTimeRequiredPresence = snapshot.GetWorkTimeRequiredPresence();

        // ToDictionary throws if two users share a UserId.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(u => u.UserId);

        // The with-expression copies the user-grouped query and replaces only its Filter. That
        // filter limits the timelines to the requested team or users under the ViewTimelines
        // operation.
        var query = DayWorkSummaryQuery.GroupByUser(
            fetchStartDay,
            dayDate) with
        {
            Filter = await _timelineFilterFactory.CreateAsync(
                Operation.ViewTimelines,
                TimelineFilterUiFactory.CreateTimelineFilters(request.TeamId, request.UserIds),
                cancellationToken: cancellationToken)
        };

        var customReports = await _dayWorkSummaryReader.GetAsync(query, cancellationToken);

        // Re-keys the summaries from user id to user record. A summary whose id is absent from the
        // user list makes the indexer throw KeyNotFoundException.
        var summariesPerUser = customReports
            .ToDictionary(
                kv => users[kv.Key],
                kv => kv.Value);

        var translations = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);

        var userModels = OverviewUserModel.Create(
            dayDate,
            now,
            weekStart,
            monthStart,
            lastActiveByUser,
            workTimeRequiredPresence.Enabled,
            workTimeRequiredPresence.StartTimeOfDay,
            snapshot.GetWorkTimeExpectedWorkHours().Hours,
            _clientStateContainer.GetAll().Where(c => c.StopwatchState is not null).ToArray(),
            expectedPresenceByUser,
            expectedWorkHoursByUser,
            summariesPerUser,
            translations);

        // Ordering happens here, after model creation, so the response lists users by display
        // name.
        var response = new GetOverviewReportResponse(userModels.OrderBy(u => u.UserDisplayName).ToArray());

        return response;
    }
}

/// <summary>
/// A positional record, so its four values are set only through the constructor and compared by
/// value.
/// </summary>
public record StopwatchModel(
    string Tags,
    int Duration,
    string Notes,
    string Color);
