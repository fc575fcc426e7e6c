/*
 * Answers a total-hours details request by building a timeline filter from the request's team and
 * user ids, running a per-day group work summary query over the requested range, and turning the
 * result into one item per day. The query and the day list both use the request's weekday filter.
 * The app settings snapshot supplies the work-free and additional work days used to classify each
 * day.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours.Details;

public class TotalHoursDetailsRequestHandler(
    TimelineFilterFactory timelineFilterFactory,
    GroupDayWorkSummaryReport groupDayWorkSummaryReport,
    GlobalAppSettings appSettings
) : IRequestHandler<TotalHoursDetailsRequest, TotalHoursDetailsResponse>
{
    public async Task<TotalHoursDetailsResponse> Handle(
        TotalHoursDetailsRequest request,
        CancellationToken cancellationToken
    )
    {
        // The predicate is built for the ViewTimelines operation and limits the summary query to
        // the timelines it selects.
        var userPredicate = await timelineFilterFactory.CreateAsync(
            Operation.ViewTimelines,
            TimelineFilterUiFactory.CreateTimelineFilters(request.TeamId, request.UserIds),
            cancellationToken: cancellationToken
        );

        // Grouping is always by day, whatever request.GroupBy holds, because the response lists
        // individual dates.
        var groupedDayWorkSummary = await groupDayWorkSummaryReport.GetAsync(
            new GroupDayWorkSummaryQuery(
                from: request.From,
                to: request.To,
                timelinePredicate: userPredicate,
                groupBy: GroupByUnit.Day,
                daysOfWeek: AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet(),
                teamId: request.TeamId
            ),
            cancellationToken
        );

        var daysOfWeek = AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek);
        // One snapshot feeds both lookups, so work-free and additional work days come from the
        // same settings state.
        var settings = appSettings.GetSnapshot();
        var workFreeDays = settings.GetWorkFreeDays();
        var additionalWorkDays = settings.GetAdditionalWorkDays();

        // request.GroupBy only decides whether leave types are attached to the items.
        return new TotalHoursDetailsResponse(
            TotalHoursDetailsResponse.CreateFromResult(
                fromDate: request.From,
                toDate: request.To,
                daysOfWeek: daysOfWeek,
                workFreeDays: workFreeDays,
                additionalWorkDays: additionalWorkDays,
                groupedDayWorkSummaries: groupedDayWorkSummary,
                IncludeLeaveHelper.ShouldIncludeLeaveType((GroupByUnit?)request.GroupBy)
            )
        );
    }
}
