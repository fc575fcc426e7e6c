/*
 * Loads the day workplace summaries that a TeamWorkplaceReport needs for a current and a previous
 * period. GetTeamReport first picks an end date for the data. It then narrows the users to the
 * tenant's own user when multitenancy is on and builds a view-timelines filter from the team and
 * user ids. It reads the summaries from the previous period's start to that end date in one call.
 * The report then splits this single array between the two periods.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Server.Workplaces;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public class TeamWorkplaceReportReader
{
    private readonly DayWorkplaceSummaryReader _dayWorkplaceSummaryReader;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly TimelineFilterFactory _timelineFilterFactory;

    public TeamWorkplaceReportReader(DayWorkplaceSummaryReader dayWorkplaceSummaryReader,
        IMultitenancySettings multitenancySettings, ITenantAccessor tenantAccessor, TimelineFilterFactory timelineFilterFactory)
    {
        _dayWorkplaceSummaryReader = dayWorkplaceSummaryReader;
        _multitenancySettings = multitenancySettings;
        _tenantAccessor = tenantAccessor;
        _timelineFilterFactory = timelineFilterFactory;
    }

    public async Task<TeamWorkplaceReport> GetTeamReport(DateOnly currentDate, Interval<DateOnly> currentPeriod,
        Interval<DateOnly> previousPeriod, int? teamId, int[]? userIds, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("TeamReportReader.GetTeamReport");
        // Takes the earlier of today and the current period's end, so days after today are never
        // requested. For example, a period ending on the 31st, read on the 15th, loads data only
        // up to the 15th.
        var activityDataPeriodTo = currentDate < currentPeriod.End ? currentDate : currentPeriod.End;

        if (_multitenancySettings.Enabled)
        {
            // Replaces any userIds the caller passed. Throws if the tenant has no user id.
            userIds = new[] { _tenantAccessor.Tenant.UserId ?? throw new InvalidOperationException("Tenant not set") };
        }

        Func<Timeline, bool> filter = await _timelineFilterFactory.CreateAsync(Operation.ViewTimelines,
            TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds), cancellationToken: cancellationToken);

        // If the previous period starts after the end date, nothing is read. The null array then
        // makes the report return periods with no workplace split.
        DayWorkplaceSummary[]? dayWorkplaceSummaries = previousPeriod.Start > activityDataPeriodTo
            ? null
            : await _dayWorkplaceSummaryReader.GetAsync(filter, previousPeriod.Start, activityDataPeriodTo,
                    cancellationToken)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return new TeamWorkplaceReport(currentPeriod, previousPeriod, dayWorkplaceSummaries);
    }
}
