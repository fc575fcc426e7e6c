using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts;

[Route("ui-api/analytics/alerts")]
public class AlertsController : Controller
{
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly TimelineFilterFactory _timelineFilterFactory;
	private readonly DayWorkSummaryReader _dayWorkSummaryReader;
	private readonly IUserDatabase _userDatabase;

	public AlertsController(RangeServiceProvider rangeServiceProvider, GlobalAppSettings globalAppSettings,
		TimelineFilterFactory timelineFilterFactory,
		DayWorkSummaryReader dayWorkSummaryReader, IUserDatabase userDatabase)
	{
		_rangeServiceProvider = rangeServiceProvider;
		_globalAppSettings = globalAppSettings;
		_timelineFilterFactory = timelineFilterFactory;
		_dayWorkSummaryReader = dayWorkSummaryReader;
		_userDatabase = userDatabase;
	}

	[Authorize]
	[HttpGet]
	[Route("")]
	public async Task<object> Get(DateOnly from, DateOnly to, int? teamId, string[] userIds,
			int alertType, CancellationToken cancellationToken)
	{
		var rangeService = _rangeServiceProvider.Create();
		return await GetTimeAlertsAsync(from, to, teamId, userIds, alertType, rangeService, cancellationToken);
	}

	private async Task<AlertViewModel> GetTimeAlertsAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds,
		int alertType, RangeService rangeService, CancellationToken cancellationToken)
	{
		var settingsSnapshot = _globalAppSettings.GetSnapshot();
		var dayStartShift = settingsSnapshot.GetDayStartShift();
		var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
		var workTimeExpectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();

		// Both presence-based alerts depend on the required presence window, so when it is
		// switched off they return an empty result before any user or summary data is read.
		if (!workTimeRequiredPresence.Enabled &&
			(alertType == 3 ||
				alertType == 2))
		{
			return AlertViewModel.CreateEmptyAlert(alertType);
		}
		if (!workTimeExpectedWorkHours.Enabled &&
			alertType == 1)
		{
			return AlertViewModel.CreateEmptyAlert(alertType);
		}

		// k: userId
		var expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingsSnapshot);
		var users = (await _userDatabase.GetAllUsersAsync(cancellationToken)
			.ConfigureAwait(false))
			.ToDictionary(u => u.UserId);

		var query = DayWorkSummaryQuery.GroupByUser(from, to) with
		{
			Filter = await _timelineFilterFactory.CreateAsync(
				Operation.ViewTimelines, TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds),
				cancellationToken: cancellationToken)
		};

		// k: userId
		var dayWorkSummaries = await _dayWorkSummaryReader.GetAsync(query, cancellationToken);

		// k: User
		var dayWorkSummariesMap = dayWorkSummaries.ToDictionary(
			kv => users[kv.Key], kv => kv.Value
		);

		// Alert type codes: 3 early leave, 2 late arrival, 4 absent workdays; any other value,
		// including 1, falls through to the less-than-expected work time report.
		var timeAlertModel = alertType switch
		{
			3 =>
				GetEarlyLeaveAlerts(
					expectedPresenceByUser, (int)workTimeRequiredPresence.EndTimeOfDay.ToTimeSpanSeconds(),
					rangeService, dayWorkSummariesMap, dayStartShift),
			2 =>
				GetLateArrivalAlerts(
					expectedPresenceByUser, (int)workTimeRequiredPresence.StartTimeOfDay.ToTimeSpanSeconds(),
					rangeService, dayWorkSummariesMap, dayStartShift),
			4 =>
				GetAbsentWorkdaysAlerts(dayWorkSummariesMap),
			_ =>
				GetLessThanExpectedWorkTimeAlerts(rangeService, dayWorkSummariesMap)
		};
		return timeAlertModel;
	}

	private AlertViewModel GetEarlyLeaveAlerts(
		Dictionary<int, RequiredPresence> expectedPresenceByUser, int expectedPresenceTo, RangeService rangeService,
		Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummariesMap, DayStartShift dayStartShift)
	{
		var groupAlerts = dayWorkSummariesMap.Select(g =>
		{
			// A per-user custom presence end, when one exists, overrides the global end time of
			// day.
			var userRequiredPresenceTo = CustomWorkTimeSettingsHelper
				.GetRequiredPresenceToForUser(g.Key.UserId, expectedPresenceByUser)
				?? expectedPresenceTo;

			// Users with no matching days still produce a group with an empty item array.
			var groupItems = g.Value
				.Where(s =>
					s.ShouldBeAtWork &&
					s.ActiveTime > TimeSpanSeconds.Zero) // Ignore leave of absence records without activity
				.Where(ad => rangeService.IsWorkDay(ad.Date))
				.Where(ad => (int)ad.DayInterval.End.EndTimeToElapsedSinceDayStart(dayStartShift) <
					userRequiredPresenceTo - (long)dayStartShift.DayStartTime().ToTimeSpanSeconds())
				.Select(ad => AlertGroupItemViewModel.CreateEarlyLeaveAlertItem(
					ad.Date.ToDateTime(TimeOnly.MinValue), (int)ad.DayInterval.End.ToTimeSpanSeconds()))
				.ToArray();

			return AlertGroupViewModel.CreateEarlyLeaveAlertGroup(
				g.Key.UserId.ToString(), g.Key.DisplayName, userRequiredPresenceTo, groupItems);
		}).ToArray();
		return AlertViewModel.CreateEarlyLeaveAlert(groupAlerts);
	}

	private AlertViewModel GetLateArrivalAlerts(
		Dictionary<int, RequiredPresence> expectedPresenceByUser, int expectedPresenceFrom, RangeService rangeService,
		Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummariesMap, DayStartShift dayStartShift)
	{
		var groupAlerts = dayWorkSummariesMap.Select(g =>
		{
			// A per-user custom presence start, when one exists, overrides the global start time
			// of day.
			var userRequiredPresenceFrom = CustomWorkTimeSettingsHelper
				.GetRequiredPresenceFromForUser(g.Key.UserId, expectedPresenceByUser)
				?? expectedPresenceFrom;

			var groupItems = g.Value
				.Where(s =>
					s.ShouldBeAtWork &&
					s.ActiveTime > TimeSpanSeconds.Zero) // Ignore leave of absence records without activity
				.Where(ad => rangeService.IsWorkDay(ad.Date))
				.Where(ad => (int)ad.DayInterval.Start.StartTimeToElapsedSinceDayStart(dayStartShift) >
					userRequiredPresenceFrom - (long)dayStartShift.DayStartTime().ToTimeSpanSeconds())
				.Select(ad => AlertGroupItemViewModel.CreateEarlyLeaveAlertItem(ad.Date.ToDateTime(),
					(int)ad.DayInterval.Start.ToTimeSpanSeconds()))
				.ToArray();

			return AlertGroupViewModel.CreateLateArrivalAlertGroup(
				g.Key.UserId.ToString(), g.Key.DisplayName, userRequiredPresenceFrom, groupItems);
		}).ToArray();
		return AlertViewModel.CreateLateArrivalAlert(groupAlerts);
	}

	private AlertViewModel GetLessThanExpectedWorkTimeAlerts(
		RangeService rangeService, Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummariesMap)
	{
		var expectedWorkTimeNotSatisfied = dayWorkSummariesMap.Select(g =>
			AlertGroupViewModel.CreateExpectedDurationAlertGroup(g.Key.UserId.ToString(), g.Key.DisplayName,
				(int)g.Value.FirstOrDefault(e => e.ExpectedWorkTime > TimeSpanSeconds.Zero).ExpectedWorkTime,
				g.Value
					.Where(s =>
						s.ShouldBeAtWork &&
						s.ActiveTime > TimeSpanSeconds.Zero) // Ignore leave of absence records without activity
					.Where(ad => rangeService.IsWorkDay(ad.Date.ToDateTime()))
					.Where(ad =>
						 RangeService.GetDuration((TimeSpan)ad.DayInterval.Start.ToTimeSpanSeconds(),
						 (TimeSpan)ad.DayInterval.End.ToTimeSpanSeconds())!.Value < (int)ad.ExpectedWorkTime)
					.Select(ad => AlertGroupItemViewModel.CreateExpectedDurationAlertItem(ad.Date.ToDateTime(),
						RangeService.GetDuration((TimeSpan)ad.DayInterval.Start.ToTimeSpanSeconds(),
						(TimeSpan)ad.DayInterval.End.ToTimeSpanSeconds())!.Value))
					.ToArray())).OrderBy(x=>x.Name).ToArray();

		return AlertViewModel.CreateExpectedDurationAlert(expectedWorkTimeNotSatisfied);
	}

	private AlertViewModel GetAbsentWorkdaysAlerts(Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummariesMap)
	{
		var expectedWorkTimeNotSatisfied = dayWorkSummariesMap.Select(ad =>
			AlertGroupViewModel.CreateAbsentWorkdaysAlertGroup(ad.Key.UserId.ToString(), ad.Key.DisplayName,
				ad.Value.Where(wd => wd.ShouldBeAtWork && wd.ActiveTime == TimeSpanSeconds.Zero)
					.Select(d => AlertGroupItemViewModel.CreateAbsentWorkdaysAlertItem(d.Date.ToDateTime()))
					.ToArray())).ToArray();

		return AlertViewModel.CreateAbsentWorkdaysAlert(expectedWorkTimeNotSatisfied);
	}
}
