/*
 * Answers a total-hours request by turning UI filter values into a group work-summary query and
 * shaping its result into response rows. It builds a timeline filter from the team and user ids
 * for the ViewTimelines operation. It puts that filter into a query together with the date range,
 * grouping unit and parsed weekdays. It runs the report and passes the per-group, per-day
 * summaries to TotalHoursResponse.CreateFromResult. That method uses a range service to tell which
 * days are work days.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours;

public class TotalHoursRequestHandler : IRequestHandler<TotalHoursRequest, TotalHoursResponse>
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;

    public TotalHoursRequestHandler(
        RangeServiceProvider rangeServiceProvider,
        TimelineFilterFactory timelineFilterFactory,
        GroupDayWorkSummaryReport groupDayWorkSummaryReport)
    {
        _rangeServiceProvider = rangeServiceProvider;
        _timelineFilterFactory = timelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
    }

    public async Task<TotalHoursResponse> Handle(TotalHoursRequest request, CancellationToken cancellationToken)
    {
        // The filter may be null, and it is handed to the query unchanged.
        Func<Timeline, bool>? timelineFilter = await _timelineFilterFactory.CreateAsync(Operation.ViewTimelines,
            TimelineFilterUiFactory.CreateTimelineFilters(request.TeamId, request.UserIds), cancellationToken: cancellationToken);

        // Weekday text is parsed into a set, no hour-of-day window is applied, and the team id
        // goes into both the filter and the query.
        var query = new GroupDayWorkSummaryQuery(request.From, request.To, timelineFilter, (GroupByUnit)request.GroupBy,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet(), (TimeOnlyHoursInterval?)null, request.TeamId);

        // The range service is created here and used only afterward, by CreateFromResult, to judge
        // work days.
        RangeService rangeService = _rangeServiceProvider.Create();
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> result =
            await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);
        return new TotalHoursResponse(TotalHoursResponse.CreateFromResult(rangeService, result));
    }
}
