/*
 * Builds team dashboard figures from per-user day summaries, with the constructor values shared by
 * every method. GetComparison pools all users' days and aggregates them once for the current
 * period and once for the previous period. GetTeamReportSummary walks each user who has a display
 * name and runs five per-user checks: upcoming leave, work-time deficit, late arrivals and early
 * leaves, leave today, and missing data. The work-time, start/end and missing-data lists are then
 * ranked, and only three entries of each are kept. The `today` value separates finished days from
 * the current and future ones in most of the calculations.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public class TeamDayWorkSummaryReport(
    Interval<DateOnly> currentPeriod,
    Interval<DateOnly> previousPeriod,
    DateOnly today,
    IReadOnlyDictionary<int, DayWorkSummary[]> dayWorkSummariesByUserId,
    IReadOnlyDictionary<int, string> displayNamesByUserId,
    Leave[] leaves,
    ITranslation translation)
{
  public TeamDashboardDayWorkSummaryReportPeriodicalComparison GetComparison()
  {
    // Both periods use the same `today` cutoff, so a previous period that ends before today counts
    // all of its days as finished.
    var current = GetComparisonPeriod(currentPeriod);
    var previous = GetComparisonPeriod(previousPeriod);

    return new TeamDashboardDayWorkSummaryReportPeriodicalComparison(current, previous);
  }

  private TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod GetComparisonPeriod(Interval<DateOnly> period)
  {
    // Every user's days are flattened together, so all figures below describe the whole team.
    var allDaySummaries = dayWorkSummariesByUserId.Values.SelectMany(d => d).ToArray();
    var filteredDayWorkSummaries = allDaySummaries.Where(d => d.Date >= period.Start && d.Date <= period.End).ToArray();
    // The "to date" subset leaves out today and later days. For example, with a period of the 1st
    // to the 7th and today on the 4th, only the 1st to the 3rd count here.
    var filteredDayWorkSummariesToDate = filteredDayWorkSummaries.Where(d => d.Date < today).ToArray();

    var totalOvertimeToDate = filteredDayWorkSummariesToDate.Sum(d => d.Overtime);

    // Dates are made distinct, so two users working on the 2nd add one day, not two.
    var daysWorkedCount = filteredDayWorkSummaries.Where(d => d.WorkTime > TimeSpanSeconds.Zero).Select(d => d.Date).Distinct().Count();
    // This counts calendar days that are neither weekend nor work-free, once each, including days
    // after today.
    var totalWorkDaysCount = filteredDayWorkSummaries.Where(d => d is { IsWeekend: false, IsWorkFreeDay: false }).DistinctBy(d => d.Date).Count();
    var totalWorktime = filteredDayWorkSummariesToDate.Sum(d => d.WorkTime);

    var totalExpectedWorktime = (TimeSpanMinutes)filteredDayWorkSummariesToDate.Sum(d => d.ExpectedWorkTime);

    // This denominator spans the whole period, including today and later days, unlike the to-date
    // sums above.
    var totalHoursWorkedWithoutActivity =
        filteredDayWorkSummaries.Sum(d => (decimal)d.DayDuration.TotalHours);

    // Utilization is active hours × 100 ÷ day-duration hours. For example, 6 active hours over 8
    // hours gives 75. The zero check prevents a division by zero. Convert.ToInt32 rounds a decimal
    // to the nearest integer, and halves go to the even neighbour.
    var utilizationPercentage = totalHoursWorkedWithoutActivity == 0
        ? 0
        : Convert.ToInt32(
            (decimal)filteredDayWorkSummaries.Sum(d => d.ActiveTime).TotalHours *
            100 / totalHoursWorkedWithoutActivity);

    return new TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod(
        daysWorkedCount,
        totalOvertimeToDate,
        totalWorkDaysCount,
        totalWorktime,
        totalExpectedWorktime,
        totalExpectedWorktime > TimeSpanMinutes.Zero,
        utilizationPercentage
    );
  }

  public TeamRangeReportSummary GetTeamReportSummary()
  {
    var usersOnLeave = new List<TeamReportUpcomingLeave>();
    var workTimeViolations = new List<TeamReportWorkTimeViolations>();
    var startEndViolations = new List<TeamReportStartEndViolations>();
    var usersOnLeaveToday = new List<TeamReportUserOnLeave>();
    var usersWithMissingData = new List<TeamReportMissingData>();

    foreach (var (userId, userDayWorkSummaries) in dayWorkSummariesByUserId)
    {
      // Users without a display name are left out of every list.
      if (!displayNamesByUserId.TryGetValue(userId, out var userDisplayName)) continue;

      var filteredDayWorkSummaries = userDayWorkSummaries
          .Where(d => d.Date >= currentPeriod.Start && d.Date <= currentPeriod.End)
          .ToArray();

      // Upcoming leave gets the unfiltered days, because the next leave may fall after the current
      // period ends.
      var upcomingLeave = GetUpcomingLeave(userDayWorkSummaries, userId, userDisplayName);
      if (upcomingLeave != null)
      {
        usersOnLeave.Add(upcomingLeave);
      }

      var workTimeViolation = GetWorkTimeViolations(filteredDayWorkSummaries, userDisplayName);
      if (workTimeViolation != null)
      {
        workTimeViolations.Add(workTimeViolation);
      }

      var userStartEndViolations = GetStartEndViolations(filteredDayWorkSummaries, userDisplayName);
      if (userStartEndViolations != null)
      {
        startEndViolations.Add(userStartEndViolations);
      }

      var userOnLeaveToday = GetUsersOnLeave(filteredDayWorkSummaries, userId, userDisplayName);
      if (userOnLeaveToday != null)
      {
        usersOnLeaveToday.Add(userOnLeaveToday);
      }

      var missingData = GetMissingData(filteredDayWorkSummaries, userDisplayName);
      if (missingData != null)
      {
        usersWithMissingData.Add(missingData);
      }
    }

    // The most negative Difference comes first, and three entries are kept.
    var topFiveWorkViolations = workTimeViolations
        .OrderBy(c => c.Difference)
        .Take(3)
        .ToArray();

    // Users are ranked by late arrivals, and ties are broken by early leaves.
    var topFiveStartEndViolations = startEndViolations
        .OrderByDescending(c => c.LateArrivals)
        .ThenByDescending(l => l.EarlyLeaves)
        .Take(3)
        .ToArray();

    var topFiveMissingData = usersWithMissingData
        .OrderByDescending(m => m.Days)
        .Take(3)
        .ToArray();

    return new TeamRangeReportSummary(
        usersOnLeave.ToArray(),
        topFiveWorkViolations,
        topFiveStartEndViolations,
        usersOnLeaveToday.ToArray(),
        topFiveMissingData
    );
  }

  private TeamReportUpcomingLeave? GetUpcomingLeave(DayWorkSummary[] userDayWorkSummaries, int userId, string userDisplayName)
  {
    DayWorkSummary? nextLeaveDaySummary;

    // SingleOrDefault throws if the user has two summaries dated today.
    var todayDayWorkSummary = userDayWorkSummaries
        .SingleOrDefault(d => d.Date == today);

    // A user not on leave today gets the first leave day within the next seven days, in array
    // order. A user already on leave gets the Leave record that starts after today.
    if (todayDayWorkSummary?.LeaveType == null)
    {
      nextLeaveDaySummary = userDayWorkSummaries.FirstOrDefault(
        d => d.Date > today &&
             d.Date <= today.AddDays(7) &&
             d.LeaveType != null
      );
    }
    else
    {
      // This match takes the first qualifying entry in the order of `leaves`. The leave's start
      // date must also have a day summary, or no upcoming leave is reported.
      var nextLeave = leaves.FirstOrDefault(l => l.From > today && l.UserId == userId);
      nextLeaveDaySummary = nextLeave == null
          ? null
          : userDayWorkSummaries.FirstOrDefault(d => d.Date == nextLeave.From);
    }

    if (nextLeaveDaySummary == null)
    {
      return null;
    }

    // This is null when no record starts on that day, and it throws when two records for the user
    // start on that day.
    var leave = leaves.SingleOrDefault(l => l.From == nextLeaveDaySummary.Date && l.UserId == userId);
    if (leave == null)
    {
      return null;
    }

    return new TeamReportUpcomingLeave(
        userDisplayName,
        leave.From.ToString("D") + " - " + leave.To.ToString("D"),
        nextLeaveDaySummary.LeaveType?.Name,
        nextLeaveDaySummary.LeaveType?.Color
    );
  }

  private TeamReportWorkTimeViolations? GetWorkTimeViolations(
      DayWorkSummary[] userDayWorkSummaries,
      string userDisplayName)
  {
    var workTimeViolationCount = 0;
    var workTime = TimeSpanSeconds.Zero;
    var expectedTime = TimeSpanSeconds.Zero;
    var overtime = TimeSpanSeconds.Zero;

    foreach (var d in userDayWorkSummaries)
    {
      // Only finished days from the period start onward count. Today and future days are skipped.
      if (d.Date >= today || d.Date < currentPeriod.Start) continue;
      workTime += d.WorkTime;
      expectedTime += d.ExpectedWorkTime;
      overtime += d.Overtime;
      if (d.WorkTimeViolation) workTimeViolationCount++;
    }

    // A user is reported only when net overtime is negative. For example, 7 hours worked against 8
    // expected gives −1 hour, which is reported.
    if (overtime.TotalMinutes >= 0)
    {
      return null;
    }

    return new TeamReportWorkTimeViolations(
        userDisplayName,
        workTimeViolationCount,
        workTime,
        expectedTime,
        overtime
    );
  }

  private TeamReportStartEndViolations? GetStartEndViolations(
      DayWorkSummary[] userDayWorkSummaries,
      string userDisplayName)
  {
    // Each flagged day adds one, so a day that was both late and early counts once in each total.
    var lateArrivals = userDayWorkSummaries.Sum(d => d.ArrivedLate ? 1 : 0);
    var earlyLeaves = userDayWorkSummaries.Sum(d => d.LeftEarly ? 1 : 0);

    if (lateArrivals == 0 && earlyLeaves == 0)
    {
      return null;
    }

    return new TeamReportStartEndViolations(
        userDisplayName,
        lateArrivals,
        earlyLeaves
    );
  }

  private TeamReportUserOnLeave? GetUsersOnLeave(
      DayWorkSummary[] userDayWorkSummaries,
      int userId,
      string userDisplayName)
  {
    var todayDayWorkSummary = userDayWorkSummaries
        .SingleOrDefault(d => d.Date == today);

    if (todayDayWorkSummary?.LeaveType == null)
    {
      return null;
    }

    var todayLeaveType = todayDayWorkSummary.LeaveType.MustNotBeNull();

    // Single throws unless exactly one leave for this user covers today.
    var todayLeave = leaves
        .Single(l => l.From <= today && l.To >= today && l.UserId == userId);

    return new TeamReportUserOnLeave(
        todayLeaveType.Name,
        userDisplayName + " - " + translation.Translate("dashboard.returnsOn").Replace("{date}", todayLeave.To.ToString("D")),
        todayLeaveType.Color
    );
  }

  private TeamReportMissingData? GetMissingData(
      DayWorkSummary[] userDayWorkSummaries,
      string userDisplayName)
  {
    // Only past days on which the user should have been at work are checked.
    var daysWithMissingData = userDayWorkSummaries
        .Where(d => d.Date < today && d.ShouldBeAtWork)
        .ToArray();

    // A day is missing data when either its active time or its day duration is zero.
    var missingDataDays = daysWithMissingData.Count(d => d.ActiveTime == TimeSpanSeconds.Zero || d.DayDuration == TimeSpanSeconds.Zero);

    if (missingDataDays == 0)
    {
      return null;
    }

    return new TeamReportMissingData(
        userDisplayName,
        missingDataDays
    );
  }
}
