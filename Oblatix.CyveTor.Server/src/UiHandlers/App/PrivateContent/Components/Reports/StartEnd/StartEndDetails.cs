/*
 * Builds the per-day start/end report for a date range from grouped day work summaries. The range
 * is first cut to the selected weekdays. Each remaining date becomes one item with its averaged
 * start and end times, its duration and its difference from the expected work time; expected
 * values and presence are added for a single user. Dates with no activity still produce an item
 * with only the date, day type and difference filled in. Items are sorted by date and paired with
 * a header built from the same inputs.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

using static Oblatix.CyveTor.Server.LeaveOfAbsence.DateOnlyExtensions;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public class StartEndDetails
{
	public StartEndDetailsHeader Header { get; set; }

	public StartEndDetailsItem[] Items { get; set; }

	public static StartEndDetails CreateFromResult(
		DateOnly fromDate,
		DateOnly toDate,
		DayStartShift dayStartShift,
		int? expectedUserWorkInSeconds,
		DayOfWeek[] daysOfWeek,
		RequiredPresence requiredPresence,
		RangeService rangeService,
		int[] userIds,
		Dictionary<int, RequiredPresence> expectedPresenceByUser,
		Dictionary<int, int> expectedUserWorkHoursByUser,
		IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
		IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
		Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
		bool shouldIncludeLeaveType
	)
	{
		// do not include days that are not in daysOfWeek selection in the range
		var dates = fromDate
			.Through(toDate)
			.Where(d => daysOfWeek == null || daysOfWeek.Any(dof => dof == d.DayOfWeek))
			.ToArray();

		// Single() throws unless exactly one group is present; only days where at least one
		// summary has positive active time are kept.
		var groupSummaries = groupedDayWorkSummaries.Single().Value.Where(x => x.Value.Any(ad => ad.ActiveTime > TimeSpanSeconds.Zero))
			.ToArray();

		var items = dates
			.Select(d =>
			{
				// Dictionary keys are unique, so at most one entry matches; a missing day gives a
				// default pair whose Value is null.
				var daySummaries = groupSummaries.SingleOrDefault(ad => ad.Key == d).Value;
				// Duration is the span between the averaged start and averaged end, not a sum of
				// active time.
				var activeTime = daySummaries is null
					? null
					: RangeService.GetDuration(
						(TimeSpan?)daySummaries.AverageStartTime(x => x.DayInterval?.Start, dayStartShift)?.ToTimeSpanSeconds(),
						(TimeSpan?)daySummaries.AverageEndTime(x => x.DayInterval?.End, dayStartShift)?.ToTimeSpanSeconds());

				// With one user, that user's own setting overrides the general expected work; with
				// several users only the general value is used.
				var expectedDurationForDiff = userIds.Length == 1
					? CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds[0], expectedUserWorkHoursByUser)
					?? expectedUserWorkInSeconds
					: expectedUserWorkInSeconds;

				// On a day that rangeService does not treat as a work day, the whole duration
				// counts as the difference: 8h worked against 7h expected gives +1h on a work day
				// but +8h on a free day.
				var item = new StartEndDetailsItem
				{
					Date = d.ToDateTime(),
					DayType = DayWorkTypeInfoModel.Create(d, workFreeDays, additionalWorkDays, d.IsWeekend()),
					Duration = activeTime,
					DurationDiff = expectedDurationForDiff is null ? null :
						!rangeService.IsWorkDay(d) ? activeTime : activeTime - expectedDurationForDiff,
					LeaveType = shouldIncludeLeaveType ? daySummaries?.FirstOrDefault()?.LeaveType : null
				};

				// Early return leaves the expected, start, end and average fields unset for
				// inactive days.
				if (daySummaries is null)
				{
					return item;
				}

				// Unlike the difference above, the expected duration is only shown for a single
				// user and stays null for groups.
				item.ExpectedDuration = userIds.Length == 1
					? CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds[0], expectedUserWorkHoursByUser)
					?? expectedUserWorkInSeconds
					: null;

				var expectedPresence = userIds.Length == 1
					? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIds[0], requiredPresence, expectedPresenceByUser)
					: new RequiredPresence(null, null);

				// The averages are recomputed here and converted into shift-relative seconds using
				// dayStartShift, which is the form stored in StartTime and EndTime.
				var startFullSeconds = daySummaries.AverageStartTime(c => c.DayInterval?.Start, dayStartShift)!.Value.ToTimeSpanSeconds();
				var durationStartInShiftTime = WorkTimeSettingsExtensions.StartTimeSpanToSecondsWithDayStartShift((TimeSpan)startFullSeconds, dayStartShift);
				var endFullSeconds = daySummaries.AverageEndTime(c => c.DayInterval?.End, dayStartShift)!.Value.ToTimeSpanSeconds();
				var durationEndInShiftTime = WorkTimeSettingsExtensions.EndTimeSpanToSecondsWithDayStartShift((TimeSpan)endFullSeconds, dayStartShift);

				item.StartTime = durationStartInShiftTime;
				item.EndTime = durationEndInShiftTime;
				// Averaged over the day's summaries with activity (one per user when several users
				// are reported), so idle users do not pull the average toward zero.
				item.AverageActiveTime = (int)daySummaries.Where(c => c.ActiveTime > TimeSpanSeconds.Zero).Average(c => (long)c.ActiveTime);

				item.ExpectedStartTime = expectedPresence.FromTotalSeconds;
				item.ExpectedEndTime = expectedPresence.ToTotalSeconds;

				return item;
			})
			.OrderBy(x => x.Date)
			.ToArray();

		// The header receives the full grouped summaries, not the subset filtered down to active
		// days.
		var header = StartEndDetailsHeader.CreateFromResult(dayStartShift, requiredPresence, expectedUserWorkInSeconds, userIds, expectedUserWorkHoursByUser, expectedPresenceByUser, groupedDayWorkSummaries);

		return new StartEndDetails
		{
			Header = header,
			Items = items,
		};
	}
}
