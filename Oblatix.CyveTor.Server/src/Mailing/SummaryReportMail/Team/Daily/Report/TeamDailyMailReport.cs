/*
 * Builds the data for a team's daily summary mail from per-user day summaries, leaves,
 * productivity and category times, and workplace summaries. The constructor only stores these
 * inputs. Each public method filters them to today and, when a previous work day is known, to that
 * day as well, so the mail can show the two days side by side. GetTeamReportSummary walks users
 * who have a summary for today and a display name, and collects work status, violations and
 * upcoming leaves. The comparison, categories and top-user methods dereference the productivity
 * and category times with !, so those inputs must be non-null before they are called.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report
{
	public class TeamDailyMailReport
	{
		/// <summary>
		/// Each user's summaries can cover several dates. GetUpcomingTeamLeaves uses the later ones
		/// and relies on them being in date order.
		/// </summary>
		private readonly IReadOnlyDictionary<int, DayWorkSummary[]> _dayWorkSummariesByUserId;
		private readonly IReadOnlyDictionary<int, string> _displayNamesByUserId;
		private readonly Leave[] _leaves;
		private readonly DateOnly _today;
		/// <summary>
		/// Null when there is no previous work day; the comparison and category results then carry
		/// null for that side.
		/// </summary>
		private readonly DateOnly? _previousWorkDay;
		private readonly ITranslation _translation;
		private readonly DayWorkplaceSummary[]? _dayWorkplaceSummaries;
		private readonly UserHourGroupTime<ProductivityType>[]? _productivityTimes;
		private readonly UserHourGroupTime<int>[]? _categoryTimes;
		private readonly IReadOnlyList<CategoryModel> _categories;
		private readonly int[] _categoryOrder;
		private readonly IGlobalAppSettingsSnapshot _snapshot;

		public TeamDailyMailReport(IReadOnlyDictionary<int, DayWorkSummary[]> dayWorkSummariesByUserId, IReadOnlyDictionary<int, string> displayNamesByUserId, Leave[] leaves,
			DateOnly today, DateOnly? previousWorkDay, ITranslation translation,
			DayWorkplaceSummary[]? dayWorkplaceSummaries, UserHourGroupTime<ProductivityType>[]? productivityTimes, UserHourGroupTime<int>[]? categoryTimes,
			IReadOnlyList<CategoryModel> categories, int[] categoryOrder, IGlobalAppSettingsSnapshot snapshot)
		{
			_dayWorkSummariesByUserId = dayWorkSummariesByUserId;
			_displayNamesByUserId = displayNamesByUserId;
			_leaves = leaves;
			_today = today;
			_translation = translation;
			_dayWorkplaceSummaries = dayWorkplaceSummaries;
			_productivityTimes = productivityTimes;
			_categoryTimes = categoryTimes;
			_categories = categories;
			_categoryOrder = categoryOrder;
			_snapshot = snapshot;
			_previousWorkDay = previousWorkDay;
		}

		public TeamReportTeamDailyComparison GetTeamComparisonDay()
		{
			var teamDailyComparisonDay = GetComparisonDataForDay(_today);
			var teamDailyComparisonDayPreviousDay = _previousWorkDay == null ? null : GetComparisonDataForDay(_previousWorkDay.Value);

			return new TeamReportTeamDailyComparison(teamDailyComparisonDay, teamDailyComparisonDayPreviousDay);
		}

		public TeamReportDayCategoriesComparison? GetCategoriesComparison()
		{
			var categories = GetTopCategoriesForDay(_today);
			var categoriesPreviousDay = _previousWorkDay == null ? null : GetTopCategoriesForDay(_previousWorkDay.Value);

			// Null only when neither day has category data; if one day has data, the result still
			// holds both sides.
			if (categories == null && categoriesPreviousDay == null)
			{
				return null;
			}

			return new TeamReportDayCategoriesComparison(categories, categoriesPreviousDay);
		}

		private TeamReportIntervalCategory[]? GetTopCategoriesForDay(DateOnly date)
		{
			// Create may return null, which makes the whole result null. Only categories with a
			// positive share are kept, at most three, ranked by share. Convert.ToInt32 rounds a
			// midpoint to the even integer, so 12.5 becomes 12.
			var categories = _categoryTimes!.Where(d => d.Date == date).ToArray();

			return CategoriesDonutChartModel.Create(categories, _categories, _categoryOrder, _translation,
				       _snapshot.GetDisplayDecimalSeparator(), _snapshot.GetDisplayStatisticsTimeSpanFormat())?
			       .Values.Where(v => v.Percent > 0).OrderByDescending(v => v.Percent).Take(3)
			       .Select(c => new TeamReportIntervalCategory(c.Name, c.Color, Convert.ToInt32(c.Percent))).ToArray();
		}

		public TeamDailyReport GetTeamReportSummary()
		{
			var userLeaves = new List<TeamReportUserLeave>();
			var startEndViolations = new List<TeamReportUserStartEndViolation>();
			var workTimeViolations = new List<TeamReportUserWorkTimeViolations>();
			var outOfOfficeOrHomeOffice = new List<TeamReportUserWorkStatus>();
			// Maps each user to their summary for today, dropping users who have none.
			// SingleOrDefault throws if a user has two summaries dated today.
			var userSummaries = _dayWorkSummariesByUserId.Where(kvp => kvp.Value.Any(d => d.Date == _today)).Select(kvp => new KeyValuePair<int, DayWorkSummary?>(kvp.Key, kvp.Value.SingleOrDefault(s => s.Date == _today))).Where(d => d.Value != null).ToDictionary();

			foreach (var (userId, dayWorkSummary) in userSummaries)
			{
				// Users without a display name are left out of every list in the report.
				if (_displayNamesByUserId.TryGetValue(userId, out var displayName))
				{
					// Capped at three entries. Which users fill the cap depends on the
					// dictionary's enumeration order.
					if (outOfOfficeOrHomeOffice.Count < 3)
					{
						var userOfficeStatus = GetUserWorkStatus(displayName, dayWorkSummary!);

						if (userOfficeStatus != null)
						{
							outOfOfficeOrHomeOffice.Add(userOfficeStatus);
						}
					}

					var workTimeDifference = GetWorkTimeViolation(displayName, dayWorkSummary!);

					if (workTimeDifference != null)
					{
						workTimeViolations.Add(workTimeDifference);
					}

					var startEndViolation = GetStartEndViolation(displayName, dayWorkSummary!);

					if (startEndViolation != null)
					{
						startEndViolations.Add(startEndViolation);
					}

					// Also capped at three, with the same order dependence as the work-status
					// list.
					if (userLeaves.Count < 3)
					{
						var userLeave = GetUpcomingTeamLeaves(userId, displayName);

						if (userLeave != null)
						{
							userLeaves.Add(userLeave);
						}
					}
				}
			}

			// Work-time violations are sorted by Difference ascending. Start/end violations are
			// sorted by late arrival, then by early leave.
			return new TeamDailyReport(userLeaves.ToArray(),
				outOfOfficeOrHomeOffice.ToArray(),
				workTimeViolations.OrderBy(wtv => wtv.Difference).ToArray(),
				startEndViolations.OrderBy(sev => sev.LateArrival).ThenBy(sev => sev.EarlyLeave).ToArray());
		}

		private TeamReportUserWorkStatus? GetUserWorkStatus(string userDisplayName, DayWorkSummary dayWorkSummary)
		{
			// A user expected at work with zero work time is flagged absent with no leave type.
			// This check comes first, so it wins over any leave type on the same day.
			if (dayWorkSummary.ShouldBeAtWork && dayWorkSummary.WorkTime == TimeSpanSeconds.Zero)
			{
				return new TeamReportUserWorkStatus(userDisplayName, null, true);
			}

			if (dayWorkSummary.LeaveType != null)
			{
				return new TeamReportUserWorkStatus(userDisplayName, dayWorkSummary.LeaveType, false);
			}

			return null;
		}

		private TeamReportTeamDailyComparisonDay GetComparisonDataForDay(DateOnly day)
		{
			var userSummariesForDay = _dayWorkSummariesByUserId.SelectMany(c => c.Value).Where(d => d.Date == day).ToArray();
			var productivityUserTimesForDay = _productivityTimes!.Where(d => d.Date == day).ToArray();
			var workplaceSummariesForDay = _dayWorkplaceSummaries?.Where(d => d.Date == day).ToArray();

			// Productive time as a percentage of total tracked time, guarded against a zero total.
			// For example, 5400 productive seconds of 7200 gives 75.
			var teamProductivityPercent = productivityUserTimesForDay.Sum(t => (int)t.TotalTime) == 0
				? 0
				: Convert.ToInt32((long)productivityUserTimesForDay.MustNotBeNull("periodProductivityTimes").SumProductivityTimes((p, _) => p) * 100m / productivityUserTimesForDay.Sum(t => (int)t.TotalTime));
			var teamOvertime = userSummariesForDay.Sum(d => d.Overtime);
			var fixedWorkTime = userSummariesForDay.Sum(d => d.WorkTime);
			var fixedExpectedWorkTime = userSummariesForDay.Sum(d => d.ExpectedWorkTime);
			var officeTime = workplaceSummariesForDay?.Sum(w => w.Office?.ActiveTime) ?? TimeSpanSeconds.Zero;
			var remoteTime = workplaceSummariesForDay?.Sum(w => w.Remote?.ActiveTime) ?? TimeSpanSeconds.Zero;
			var sumOfficeAndRemote = officeTime + remoteTime;
			// Office and remote shares of combined active time. For example, 3h office and 1h
			// remote give 75 and 25. The result is null when both times are zero.
			var teamComparisonLocationPeriod =
				sumOfficeAndRemote == TimeSpanSeconds.Zero
					? null
					: new TeamReportTeamComparisonPeriodWorkplace(Convert.ToInt32((long)officeTime * 100m / (int)sumOfficeAndRemote), Convert.ToInt32((long)remoteTime * 100m / (int)sumOfficeAndRemote));
			var totalHours = userSummariesForDay.Sum(d => (decimal)d.DayDuration.TotalHours);
			// Summed active time as a percentage of summed day duration. For example, 6h active
			// over an 8h day gives 75.
			var regularWorkTimePercent =
				totalHours == decimal.Zero ? 0 : Convert.ToInt32((decimal)userSummariesForDay.Sum(d => d.ActiveTime).TotalHours * 100 / totalHours);
			
			// The fourth argument is true when any user had expected work time that day.
			return new TeamReportTeamDailyComparisonDay(teamProductivityPercent, teamOvertime, fixedWorkTime, fixedExpectedWorkTime > TimeSpanSeconds.Zero, teamComparisonLocationPeriod, regularWorkTimePercent);
		}

		public TeamReportUserEfficiency[] GetTop3ProductiveUsers()
		{
			// Ranks users by productive time for today. Users
			// without a display name are excluded before taking the top three.
			var usersEfficiency = _productivityTimes!
				.Where(d => d.Date == _today && _displayNamesByUserId.ContainsKey(d.UserId))
				.GroupBy(d => d.UserId)
				.Select(g => new { UserId = g.Key, ProductiveTime = (long)g.ToArray().SumProductivityTimes((p, _) => p) })
				.OrderByDescending(g => g.ProductiveTime)
				.Take(3)
				.Select(g => new TeamReportUserEfficiency(_displayNamesByUserId[g.UserId]))
				.ToArray();

			return usersEfficiency;
		}

		private TeamReportUserWorkTimeViolations? GetWorkTimeViolation(string userDisplayName, DayWorkSummary dayWorkSummary)
		{
			// Only days flagged with an overtime violation produce an entry.
			if (!dayWorkSummary.OvertimeViolation)
			{
				return null;
			}

			return new TeamReportUserWorkTimeViolations(userDisplayName, dayWorkSummary.WorkTime, dayWorkSummary.ExpectedWorkTime, dayWorkSummary.Overtime);
		}

		private TeamReportUserStartEndViolation? GetStartEndViolation(string userDisplayName, DayWorkSummary dayWorkSummary)
		{
			if (dayWorkSummary is { ArrivedLate: false, LeftEarly: false })
			{
				return null;
			}

			// The arrival time is reported only when late and the leaving time only when early. A
			// null DayInterval yields null for both times.
			return new TeamReportUserStartEndViolation(userDisplayName, dayWorkSummary.ArrivedLate ? (TimeOnlyMinutes?)dayWorkSummary.DayInterval?.Start : null, dayWorkSummary.LeftEarly ? (TimeOnlyMinutes?)dayWorkSummary.DayInterval?.End : null);
		}

		private TeamReportUserLeave? GetUpcomingTeamLeaves(int userId, string userDisplayName)
		{
			if (!_dayWorkSummariesByUserId.TryGetValue(userId, out var daySummaries))
			{
				return null;
			}

			var todayDayWorkSummary = daySummaries.SingleOrDefault(d => d.Date == _today);

			// If the user is on leave today, the next leave is the first later day whose leave
			// type is set and differs from today's, so today's ongoing leave is not reported again.
			// Otherwise it is the first later day with any leave. Both rely on the summaries
			// being in date order.
			var nextLeaveDaySummary = (todayDayWorkSummary?.LeaveType != null) ? daySummaries.FirstOrDefault(d => d.Date > _today && d.LeaveType != null && d.LeaveType.Id != todayDayWorkSummary.LeaveType.Id) : daySummaries.FirstOrDefault(d => d.Date > _today && d.LeaveType != null);

			if (nextLeaveDaySummary == null)
			{
				return null;
			}

			// A leave is matched only when it starts on the found day. If that day falls inside a
			// leave that began earlier, nothing matches and no entry is made. SingleOrDefault
			// throws if the user has two leaves starting that day.
			var leave = _leaves.SingleOrDefault(l => l.From == nextLeaveDaySummary.Date && l.UserId == userId);

			if (leave == null)
			{
				return null;
			}

			// Both dates use the long date format of the current culture.
			return new TeamReportUserLeave(userDisplayName, leave.From.ToString("D") + " - " + leave.To.ToString("D"));
		}
	}
}
