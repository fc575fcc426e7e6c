/*
 * Builds an untagged-time report by reading each user's daily work summaries for the requested
 * range through a timeline filter. Days can be narrowed to chosen weekdays, and what remains
 * becomes one row per user plus overall totals.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime;

public class GetUntaggedTimeReportRequestHandler : IRequestHandler<GetUntaggedTimeReportRequest,GetUntaggedTimeReportResponse>
{
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly IUserDatabase _userDatabase;
    private readonly TimelineFilterFactory _timelineFilterFactory;

    public GetUntaggedTimeReportRequestHandler(
        DayWorkSummaryReader dayWorkSummaryReader,
        IUserDatabase userDatabase,
        TimelineFilterFactory timelineFilterFactory)
    {
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _userDatabase = userDatabase;
        _timelineFilterFactory = timelineFilterFactory;
    }

    public async Task<GetUntaggedTimeReportResponse> Handle(GetUntaggedTimeReportRequest request, CancellationToken cancellationToken)
    {
        // Keyed by UserId so each summary group can be matched to its user; a summary key missing
        // from this set makes the later lookup throw.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false))
            .ToDictionary(u => u.UserId);

        // The filter is built for the ViewTimelines operation from the request's team and user
        // ids.
        var query = DayWorkSummaryQuery.GroupByUser(
            request.From! ,
            request.To! ) with
        {
            Filter = await _timelineFilterFactory.CreateAsync(
                    Operation.ViewTimelines,
                    TimelineFilterUiFactory.CreateTimelineFilters(request.TeamId,request.UserIds),
                    cancellationToken: cancellationToken)
        };

        // Null means no weekday restriction, so every day is kept.
        var daysOfWeek = AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet();
        var reportData = (await _dayWorkSummaryReader.GetAsync(query, cancellationToken))
            .ToDictionary(
                kv => users[kv.Key],
                kv => daysOfWeek != null
                    ? kv.Value.Where(v => daysOfWeek.Contains(v.Date.DayOfWeek)).ToArray()
                    : kv.Value);

        // Rows sum untagged and computer-usage time in hours and count days with nonzero untagged
        // time; days of 2h and 0h untagged give 2.0 hours and a count of 1.
        return new(reportData
                .Select(kv => new UntaggedTimeReportRow(
                    kv.Key.UserId,
                    kv.Key.DisplayName,
                    kv.Value.Sum(v => v.UntaggedTime).TotalHours,
                    kv.Value.Sum(v => v.ComputerUsageDayDuration).TotalHours,
                    kv.Value.Count(v => v.UntaggedTime > TimeSpanSeconds.Zero)))
                .OrderBy(r => r.UserDisplayName)
                .ToArray(),
            reportData.Sum(kv => kv.Value.Sum(v => v.UntaggedTime).TotalHours),
            reportData.Sum(kv => kv.Value.Count(v => v.UntaggedTime > TimeSpanSeconds.Zero)));
    }
}
