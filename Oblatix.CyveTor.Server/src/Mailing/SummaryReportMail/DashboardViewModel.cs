/*
 * Turns per-user, per-day work summaries for a date range into one summary-mail dashboard model.
 * CreateFromResult flattens the summaries and fills the stored totals, averages and per-user day
 * lists, then adds the usage chart data and the top achievers. The derived properties turn those
 * stored values into counts and percentages when they are read. Start and end times are averaged
 * as offsets from the shifted day start, then converted back to times of day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public class DashboardViewModel
{
	/// <summary>
	/// Averages over every day with activity, not over users, and stay null when no day had
	/// activity.
	/// </summary>
	public int? AvgStartTime { get; set; }
	public int? AvgEndTime { get; set; }
	public int NoOfAllUsers { get; set; }
	public int NoOfActiveUsers { get; set; }
	/// <summary>
	/// A user whose summary array is empty passes both All checks, so they are listed here and also
	/// counted in NoOfOutOfRangeUsers.
	/// </summary>
	public string[] InactiveUsers { get; set; }
	public int NoOfOutOfRangeUsers { get; set; }

	public DateOnly[] WorkTotalDays { get; set; }
	public DateOnly[] WorkFreeDays { get; set; }
	public DateOnly[] WeekendDays { get; set; }
	
	public int NoOfWorkDaysWorked { get; set; }
	public int NoOfWorkDaysNotWorked { get; set; }
	public int NoOfWorkFreeDaysWorked { get; set; }
    
	public int ExpectedUserWorkHoursInSeconds { get; set; }
	public int RequiredPresenceFromInSeconds { get; set; }
	public int RequiredPresenceToInSeconds { get; set; }
	public long? RequiredWorkTime { get; set; }
	public long? ActualWorkTime { get; set; }
	public long? ActualWorkTimeOnWorkFreeDays { get; set; }
    
	public UserNoOfDays[] LateArrivalDaysByUsers { get; set; }
	public UserNoOfDays[] EarlyLeaveDaysByUsers { get; set; }
	public UserNoOfDays[] WorkedLessThanRequiredTimeDaysByUsers { get; set; }
	
	public int? AvgActive { get; set; }
	public long? TotalActive { get; set; }
	public int? AvgAway { get; set; }
	public long? TotalAway { get; set; }
	public int? TotalNoOfInteruptions { get; set; }
	public double? AvgNoOfInteruptions { get; set; }
	public long? OvertimeOnWorkDays { get; set; }
	public long? OvertimeOnWorkFreeDays { get; set; }

	
	/// <summary>
	/// For example, 3 active users out of 4 gives 75; with no users the value is null.
	/// </summary>
	public double? PercentActiveUsers => NoOfAllUsers > 0 ? (double) NoOfActiveUsers/(double) NoOfAllUsers * 100 : null;
    
	public double? PercentWorkdaysWorked => NoOfWorkDaysWorked + NoOfWorkDaysNotWorked > 0
		? (double) NoOfWorkDaysWorked /
		  (double) (NoOfWorkDaysWorked + NoOfWorkDaysNotWorked) * 100
		: null;

	/// <summary>
	/// Gives 100 when no expected hours are configured and null when RequiredWorkTime is zero; for
	/// example, (28800 + 3600) / 28800 * 100 gives 112.5.
	/// </summary>
	public double? PercentHoursWorked =>
		ExpectedUserWorkHoursInSeconds > 0
			? RequiredWorkTime != 0 ? (ActualWorkTime + ActualWorkTimeOnWorkFreeDays) / (double?) RequiredWorkTime * 100 : null
			: 100;
	
	/// <summary>
	/// Lifted addition, so the result is null if either part is null.
	/// </summary>
	public long? Overtime => OvertimeOnWorkDays + OvertimeOnWorkFreeDays;
	
	/// <summary>
	/// The lists hold only users with at least one matching day, so this equals the number of users
	/// affected.
	/// </summary>
	public int NoOfLateArrivalUsers => LateArrivalDaysByUsers.Count();
    
	public int NoOfLateArrivalDays => LateArrivalDaysByUsers.Sum(d => d.NoOfDays);
    
	public int NoOfEarlyLeaveUsers => EarlyLeaveDaysByUsers.Count();
    
	public int NoOfEarlyLeaveDays => EarlyLeaveDaysByUsers.Sum(d => d.NoOfDays);
    
	public int NoOfWorkedLessThanRequiredTimeUsers => WorkedLessThanRequiredTimeDaysByUsers.Count();
    
	public int NoOfWorkedLessThanRequiredTimeDays => WorkedLessThanRequiredTimeDaysByUsers.Sum(d => d.NoOfDays);

	/// <summary>
	/// These three percentages divide by NoOfWorkDaysWorked without a guard; as double division,
	/// zero worked days gives NaN or infinity rather than null.
	/// </summary>
	public double PercentLateArrival => (double) NoOfLateArrivalDays / NoOfWorkDaysWorked * 100;

	public double PercentEarlyLeave => (double) NoOfEarlyLeaveDays / NoOfWorkDaysWorked * 100;
	
	public double PercentWorkedLessThanRequiredTime => (double) NoOfWorkedLessThanRequiredTimeDays / NoOfWorkDaysWorked * 100;
	
	public int? AvgDuration => RangeService.GetDuration(AvgStartTime, AvgEndTime);
	public long? DurationDiff => ActualWorkTime != null ? ActualWorkTime - ExpectedUserWorkHoursInSeconds : null;
	/// <summary>
	/// For example, 1800 s away and 5400 s active gives 1800 * 100 / 7200 = 25.
	/// </summary>
	public double? PercentAway => (double?) TotalAway * 100 / (TotalActive + TotalAway);
	
	public UsageChartData AverageTimeChartData { get; set; }
	
	public TopAchiever MostOnTheJob { get; set; }
	public TopAchiever LeastAway { get; set; }
	public TopAchiever EarliestPerson { get; set; }
	public TopAchiever LatestToGoHome { get; set; }

	
	
	/// <summary>
	/// Callers pass the per-user summaries, the default required presence and per-user overrides
	/// keyed by user id. The shift and RangeService make sure that times and work days match the
	/// rest of the reporting code.
	/// </summary>
	public static DashboardViewModel CreateFromResult(DateOnly from, DateOnly to, DateOnly today, Dictionary<ServerUser,DayWorkSummary[]> dayWorkSummaries,
		double? expectedUserWorkHours,
		RequiredPresence requiredPresence, DayStartShift shiftDayStart, RangeService rangeService, Dictionary<int, RequiredPresence> expectedPresenceByUser, bool isTodayFirstDayInRange)
	{
		var workTotalDays = rangeService.GetWorkDays(from, to);
		// The isTodayFirstDayInRange check does not depend on the entry, so when it is true, every
		// entry is dropped. All totals built from this array then become zero, while the user
		// counts and per-user lists read dayWorkSummaries directly.
		var allDayWorkSummaries = dayWorkSummaries.Where(x => x.Value.Length >= 1 && !isTodayFirstDayInRange).SelectMany(d => d.Value).ToArray();
		// Despite the name, this holds day summaries with activity, one per user-day, so one user
		// can add several entries.
		var usersWorked =  allDayWorkSummaries.Where(ad => ad.ActiveTime > TimeSpanSeconds.Zero).ToArray();
		var workDaysWorked = allDayWorkSummaries.Where(wd => wd.ShouldBeAtWork && wd.ActiveTime > TimeSpanSeconds.Zero).ToArray();
		var workFreeDaysWorked = allDayWorkSummaries.Where(wfd => !wfd.ShouldBeAtWork && wfd.ActiveTime > TimeSpanSeconds.Zero).ToArray();

		// For example, 7.5 expected hours becomes 27000 seconds; no setting gives 0, which makes
		// PercentHoursWorked report 100.
		var expectedUserWorkHoursInSeconds = expectedUserWorkHours != null
			? Convert.ToInt32(TimeSpan.FromHours((double) expectedUserWorkHours).TotalSeconds)
			: 0;
		
		var noOfWorkDaysWorked = workDaysWorked.Length;
		var noOfWorkFreeDaysWorked = workFreeDaysWorked.Length;
		
		
		// Counts users with activity on at least one day, whether or not that day was a work day.
		var noOfUsersWorked = dayWorkSummaries.Count(g => g.Value.Any(ad => ad.ActiveTime > TimeSpanSeconds.Zero));
		var noOfUsers = dayWorkSummaries.Count;
		
		// The object initializer cannot read its own members, so AverageTimeChartData is set after
		// it.
		var viewModel = new DashboardViewModel()
		{
			WorkTotalDays = workTotalDays,
            WorkFreeDays = rangeService.GetWorkFreeDays(from, to),
            WeekendDays = rangeService.GetWeekendDays(from, to),

			NoOfAllUsers = noOfUsers,
			NoOfActiveUsers = noOfUsersWorked,
			InactiveUsers = dayWorkSummaries
				.Where(g => g.Value.All(d => d.IsAfterFirstActivityTime && d.ActiveTime == TimeSpanSeconds.Zero))
				.Select(us => us.Key.DisplayName)
				.ToArray(),
			NoOfOutOfRangeUsers = dayWorkSummaries.Count(x => x.Value.All(d => !d.IsAfterFirstActivityTime)),

			AvgStartTime = usersWorked.Any()
				? (int) new TimeSpanSeconds((long)(usersWorked.Average(a => (long)a.DayInterval.Start.StartTimeToElapsedSinceDayStart(shiftDayStart))))
					.ElapsedSinceDayStartToStartTime(shiftDayStart)
					.ToTimeSpanSeconds()
				: null,
			AvgEndTime = usersWorked.Any()
				? (int) new TimeSpanSeconds((long)(usersWorked.Average(a => (long)a.DayInterval.End.EndTimeToElapsedSinceDayStart(shiftDayStart))))
					.ElapsedSinceDayStartToEndTime(shiftDayStart)
					.ToTimeSpanSeconds()
				: null,
			AvgAway = (noOfWorkDaysWorked + noOfWorkFreeDaysWorked) == 0 ? 0 : (int?) allDayWorkSummaries.Sum(d =>(long)d.AwayTime) / (noOfWorkDaysWorked + noOfWorkFreeDaysWorked),
			
			TotalAway = (long?) allDayWorkSummaries.Sum(d => (long)d.AwayTime),

			ExpectedUserWorkHoursInSeconds = expectedUserWorkHoursInSeconds,
			RequiredPresenceFromInSeconds = requiredPresence.FromTotalSeconds.MustNotBeNull("requiredPresence.FromTotalSeconds"),
			RequiredPresenceToInSeconds = requiredPresence.ToTotalSeconds.MustNotBeNull("requiredPresence.ToTotalSeconds"),
			RequiredWorkTime = allDayWorkSummaries.Where(x => x.ShouldBeAtWork && x.Date <= today)
				.Sum(x => (long)x.ExpectedWorkTime),
			ActualWorkTime = allDayWorkSummaries.Where(x => x.ShouldBeAtWork && x.Date <= today).Sum(awt => (int)awt.WorkTime),
			ActualWorkTimeOnWorkFreeDays = allDayWorkSummaries.Where(x => !x.ShouldBeAtWork).Sum(awt => (int)awt.WorkTime),
			AvgActive = (noOfWorkDaysWorked + noOfWorkFreeDaysWorked) == 0 ? 0 : (int?) allDayWorkSummaries.Sum(d =>(long) d.ActiveTime) / (noOfWorkDaysWorked + noOfWorkFreeDaysWorked),
			TotalActive = (long?) allDayWorkSummaries.Sum(ad => (long) ad.ActiveTime),
			
			NoOfWorkDaysWorked = noOfWorkDaysWorked,
			NoOfWorkDaysNotWorked = allDayWorkSummaries.Count(x => x.Date <= today && x.ShouldBeAtWork && x.ActiveTime == TimeSpanSeconds.Zero),
			NoOfWorkFreeDaysWorked = noOfWorkFreeDaysWorked,
			LateArrivalDaysByUsers = dayWorkSummaries.Select(x =>
			{
				// Falls back to, or overrides, the shared requiredPresence for this user, so late
				// arrival is judged against each user's own start.
				var userRequiredFromTo =
					CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(x.Key.UserId, requiredPresence,
						expectedPresenceByUser);
				
				// Moves the required start onto the same offset-from-day-start scale as the day
				// start times, so the two can be compared when the shift moves the day boundary.
				var requiredFromFromDayStart = (long?)userRequiredFromTo.FromTotalSeconds - (long) shiftDayStart.DayStartTime().ToTimeSpanSeconds();
				
				return new UserNoOfDays()
				{
					Name = x.Key.DisplayName,
					NoOfDays = x.Value.Count(d => d.ShouldBeAtWork && d.ActiveTime > TimeSpanSeconds.Zero && (int) d.DayInterval.Start.StartTimeToElapsedSinceDayStart(shiftDayStart) > requiredFromFromDayStart),
				};
			}).Where(g => g.NoOfDays > 0).OrderByDescending(g => g.NoOfDays).ToArray(),
			EarlyLeaveDaysByUsers = dayWorkSummaries.Select(x => {
				// The same per-user lookup as for late arrivals, here used for the required end
				// time.
				var userRequiredFromTo =
					CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(x.Key.UserId, requiredPresence,
						expectedPresenceByUser);
				
				// A day counts as an early leave when its end offset falls before this required
				// end offset.
				var requiredToFromDayStart = (long?)userRequiredFromTo.ToTotalSeconds - (long) shiftDayStart.DayStartTime().ToTimeSpanSeconds();
				
				return new UserNoOfDays()
				{
					Name = x.Key.DisplayName,
					NoOfDays = x.Value.Count(d => d.ShouldBeAtWork && d.ActiveTime > TimeSpanSeconds.Zero && (int) d.DayInterval.End.EndTimeToElapsedSinceDayStart(shiftDayStart) < requiredToFromDayStart),
				};}).Where(g => g.NoOfDays > 0).OrderByDescending(g => g.NoOfDays).ToArray(),
			WorkedLessThanRequiredTimeDaysByUsers = dayWorkSummaries.Select(x => new UserNoOfDays()
			{
				Name = x.Key.DisplayName,
				NoOfDays = x.Value.Count(d => d.ShouldBeAtWork && d.Date <= today && d.WorkTime < d.ExpectedWorkTime),
			}).Where(g => g.NoOfDays > 0).OrderByDescending(g => g.NoOfDays).ToArray(),
			
			OvertimeOnWorkDays = allDayWorkSummaries.Where(wd => wd.ShouldBeAtWork && wd.Date <= today).Sum(w => (long) w.Overtime),
			OvertimeOnWorkFreeDays = workFreeDaysWorked.Sum(w => (long) w.WorkTime),
			TotalNoOfInteruptions = allDayWorkSummaries.Sum(x => x.ActiveTimes.Length > 1 ? x.ActiveTimes.Length - 1 : 0),
			

			AvgNoOfInteruptions = (noOfWorkDaysWorked + noOfWorkFreeDaysWorked) != 0 ? (double)allDayWorkSummaries.Sum(x => x.ActiveTimes.Length > 1 ? x.ActiveTimes.Length - 1 : 0) / (noOfWorkDaysWorked + noOfWorkFreeDaysWorked) : 0, 
		};

		// Uses the averages already stored above, which is why this step comes after the
		// initializer.
		viewModel.AverageTimeChartData = UsageChartData.CreateFromResultForWorkSummary(dayWorkSummaries, shiftDayStart, viewModel.AvgStartTime, viewModel.AvgEndTime);
		
		// Runs last; it reads only dayWorkSummaries, so the isTodayFirstDayInRange exclusion does
		// not apply to the top achievers.
		SetTopAchievers(viewModel, dayWorkSummaries, shiftDayStart);

		return viewModel;
	}
	
	
	/// <summary>
	/// Each achiever looks only at work days with activity. Users without such days get a null
	/// Value and are filtered out, so on an empty set MaxBy or MinBy returns null and the property
	/// stays unset.
	/// </summary>
	private static void SetTopAchievers(DashboardViewModel viewModel, Dictionary<ServerUser,DayWorkSummary[]> dayWorkSummaries, DayStartShift dayStartShift)
	{
		// The user with the largest summed work time on active work days.
		viewModel.MostOnTheJob = dayWorkSummaries
			.Select(g =>
			{
				var workDays = g.Value.Where(w => w.ShouldBeAtWork && w.ActiveTime > TimeSpanSeconds.Zero)
					.ToArray();
				return new TopAchiever()
				{
					Name = g.Key.DisplayName,
					Value = workDays.Any() ? (long?)g.Value.Where(w => w.ShouldBeAtWork && w.ActiveTime > TimeSpanSeconds.Zero).Sum(v => (long)v.WorkTime) : null,
				};
			}).Where(ta => ta.Value != null).MaxBy(ta => ta.Value);
		
		// The user with the smallest total away time, over active work days only.
		viewModel.LeastAway = dayWorkSummaries
			.Select(g =>
			{
				var workDays = g.Value.Where(w => w.ShouldBeAtWork && w.ActiveTime > TimeSpanSeconds.Zero)
					.ToArray();
				return new TopAchiever()
				{
					Name = g.Key.DisplayName,
					Value = workDays.Any() ? (long?)workDays.Sum(v =>(long)v.AwayTime) : null,
				};
			}).Where(ta => ta.Value != null).MinBy(ta => ta.Value);

		// Picks the user with the latest average end offset. Comparing offsets rather than clock
		// times keeps ends past midnight ordered after evening ends.
		var latestToGoHome = dayWorkSummaries
			.Select(g =>
			{
				var workDays = g.Value.Where(w => w.ShouldBeAtWork && w.ActiveTime > TimeSpanSeconds.Zero).ToArray();
				return new TopAchiever()
				{
					Name = g.Key.DisplayName,
					Value = workDays.Any() ?(long?) new TimeSpanSeconds(
						(long) workDays.Average(et => (long)et.DayInterval.End.EndTimeToElapsedSinceDayStart(dayStartShift)))
						: null,
				};
			}).Where(ta => ta.Value != null).MaxBy(x => x.Value);

		if (latestToGoHome != null)
		{
			// Converts the winning offset back into an end time of day before storing it.
			viewModel.LatestToGoHome = new TopAchiever()
			{
				Name = latestToGoHome.Name,
				Value = (long) new TimeSpanSeconds((long)latestToGoHome.Value)
                    .ElapsedSinceDayStartToEndTime(dayStartShift).ToTimeSpanSeconds()
			};
		}


		// Picks the earliest average start offset; unlike the other achievers, the name comes from
		// Key.Name rather than DisplayName.
		var earliestPerson = dayWorkSummaries
			.Select(g =>
			{
				var workDays = g.Value.Where(w => w.ShouldBeAtWork && w.ActiveTime > TimeSpanSeconds.Zero).ToArray();
				return new TopAchiever()
				{
					Name = g.Key.Name,
					Value = workDays.Any() ? (long?) new TimeSpanSeconds((long)workDays.Average(et => (long)et.DayInterval.Start.StartTimeToElapsedSinceDayStart(dayStartShift))) : null,
				};
			}).Where(ta => ta.Value != null).MinBy(ta => ta.Value);

		if (earliestPerson != null)
		{
			// Converts the winning offset back into a start time of day before storing it.
			viewModel.EarliestPerson = new TopAchiever()
			{
				Name = earliestPerson.Name,
				Value = (long) new TimeSpanSeconds((long) earliestPerson.Value)
					.ElapsedSinceDayStartToStartTime(dayStartShift).ToTimeSpanSeconds()
			};
		}
	}
}
