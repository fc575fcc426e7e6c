/*
 * Builds the data for a team day-work report. When multitenancy is enabled, the user list is
 * narrowed to the tenant's user, and a timeline filter for viewing timelines is built from the
 * team and users. Per-user day summaries are then read from the start of the previous period to a
 * week past the end of the current period, and the method returns null when none come back.
 * Otherwise it loads the leave that overlaps the current period plus that week, display names for
 * the summarised users and a translation, and hands them all to TeamDayWorkSummaryReport.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using static Oblatix.CyveTor.Server.Timelines.Filtering.TimelineFilterUiFactory;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
public class TeamDayWorkSummaryReportReader(
	DayWorkSummaryReader dayWorkSummaryReader,
	IUserDatabase userDatabase,
	TranslationCache translationCache,
	LeaveService leaveService,
	IMultitenancySettings multitenancySettings,
	ITenantAccessor tenantAccessor,
	TimelineFilterFactory timelineFilterFactory)
{
	public async Task<TeamDayWorkSummaryReport?> GetTeamReport(DateOnly currentDate, Interval<DateOnly> currentPeriod,
		Interval<DateOnly> previousPeriod, int? teamId, int[] userIds, CancellationToken cancellationToken = default)
	{
		// The profiler scope is disposed when the method returns, so it times the whole method,
		// including the early null return.
		using var p = Profiler.Task("TeamReportReader.GetTeamReport");

		if (multitenancySettings.Enabled)
		{
			// With multitenancy enabled, a missing tenant user id is an error. Otherwise the
			// caller's userIds are replaced by the single tenant user, while teamId is still
			// passed to the filter.
			if (!tenantAccessor.Tenant.UserId.HasValue)
			{
				throw new InvalidOperationException("Tenant not set");
			}
			userIds = [tenantAccessor.Tenant.UserId.Value];
		}
		
		var timelineFilter = await timelineFilterFactory.CreateAsync(
			Operation.ViewTimelines,
			CreateTimelineFilters(teamId, userIds),
			cancellationToken: cancellationToken).ConfigureAwait(false);
		
		// The seven extra days let the report show leave coming up soon after the current period.
		// The same end date also bounds the summary query, so it covers the previous period, the
		// current period and that week.
		var includeUpcomingLeaveIntervalEnd = currentPeriod.End.AddDays(7);
		var query = DayWorkSummaryQuery.GroupByUser(
			previousPeriod.Start,
			includeUpcomingLeaveIntervalEnd) with
		{
			Filter = timelineFilter
		};
		
		var allDayWorkSummaries = await dayWorkSummaryReader
			.GetAsync(query, cancellationToken).ConfigureAwait(false);

		// An empty result stops the method before leave, users and translation are loaded, so
		// callers get null and not an empty report.
		if (allDayWorkSummaries.Count == 0)
		{
			return null;
		}

		var leave = await leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// This is an interval-overlap test: a leave is kept if it ends on or after the current
		// start and begins on or before the extended end. A leave that lies wholly in the previous
		// period is dropped, and one that starts before the current period but runs into it is
		// kept.
		var leaves = leave
			.Where(l => currentPeriod.Start <= l.To && includeUpcomingLeaveIntervalEnd >= l.From)
			.ToArray();

		// Only users that have summaries are looked up. ToDictionary throws if the lookup returns
		// the same UserId twice.
		var users = await userDatabase.GetAsync(
			UserDatabaseQuery.All.WithUserIds(allDayWorkSummaries.Keys.ToArray()),
			cancellationToken).ConfigureAwait(false);
		var displayNamesByUserId = users.ToDictionary(
			u => u.UserId,
			u => u.DisplayName);
		
		var translation = await translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
		
		return new TeamDayWorkSummaryReport(
			currentPeriod,
			previousPeriod,
			currentDate,
			allDayWorkSummaries,
			displayNamesByUserId,
			leaves,
			translation);
	}
}
