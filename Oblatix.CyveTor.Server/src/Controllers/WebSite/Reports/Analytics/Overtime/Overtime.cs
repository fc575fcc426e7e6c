using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>
/// The overtime report: per group (user, team, ...) its work time against its expected work time
/// over the range, with totals over all groups. Times are in seconds.
/// </summary>
public class Overtime
{
    public OvertimeRowViewModel[]? Rows { get; set; }

    public int? TotalOvertime { get; set; }

    public int? TotalWorkDays { get; set; }

    public int? TotalDaysUnder { get; set; }

    /// <summary>
    /// Sums each group's day summaries up to today. A day counts as a work day when the range
    /// service says so; time on other days is work-free-day time. A day is over or under when its
    /// work time is above or below its expected time. When today is the first day of the range
    /// nothing has been worked yet, so the rows carry only the group names.
    /// </summary>
    public static Overtime CreateFromResult(
        RangeService rangeService,
        DateOnly today,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        bool isTodayFirstDayInRange)
    {
        var rows = groupedDayWorkSummaries
            .Select(g => isTodayFirstDayInRange
                ? new OvertimeRowViewModel { GroupId = g.Key.GroupId, GroupName = g.Key.Name }
                : CreateRow(rangeService, today, g.Key, g.Value))
            .OrderBy(r => r.GroupName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        return new Overtime
        {
            Rows = rows,
            TotalOvertime = isTodayFirstDayInRange ? null : rows.Sum(r => r.Overtime ?? 0),
            TotalWorkDays = isTodayFirstDayInRange ? null : rows.Sum(r => r.TotalWorkDays ?? 0),
            TotalDaysUnder = isTodayFirstDayInRange ? null : rows.Sum(r => r.TotalDaysUnder ?? 0),
        };
    }

    private static OvertimeRowViewModel CreateRow(RangeService rangeService, DateOnly today, DayWorkSummaryGroup group,
        Dictionary<DateOnly, GroupDayWorkSummary[]> summariesByDate)
    {
        var days = summariesByDate
            .Where(d => d.Key <= today)
            .Select(d => (
                Date: d.Key,
                IsWorkDay: rangeService.IsWorkDay(d.Key),
                WorkTime: (int)d.Value.Sum(s => (long)s.WorkTime),
                ExpectedWorkTime: (int)d.Value.Sum(s => (long)s.ExpectedWorkTime)))
            .ToArray();

        var workDays = days.Where(d => d.IsWorkDay).ToArray();
        var workFreeDays = days.Where(d => !d.IsWorkDay).ToArray();
        var expectedDays = days.Where(d => d.ExpectedWorkTime > 0).ToArray();
        var expectedWorkTime = days.Sum(d => d.ExpectedWorkTime);
        var totalWorkTime = days.Sum(d => d.WorkTime);

        return new OvertimeRowViewModel
        {
            GroupId = group.GroupId,
            GroupName = group.Name,
            WorkDaysWorkTime = workDays.Sum(d => d.WorkTime),
            WorkFreeDaysWorkTime = workFreeDays.Sum(d => d.WorkTime),
            TotalWorkTime = totalWorkTime,
            TotalWorkDays = workDays.Count(d => d.WorkTime > 0),
            WorkFreeDays = workFreeDays.Count(d => d.WorkTime > 0),
            TotalExpectedWorkDays = expectedDays.Length,
            ExpectedWorkTime = expectedWorkTime,
            GroupExpectedWorkTime = expectedDays.Length > 0 ? expectedWorkTime / expectedDays.Length : null,
            Overtime = totalWorkTime - expectedWorkTime,
            TotalDaysOver = days.Count(d => d.WorkTime > d.ExpectedWorkTime),
            TotalDaysUnder = days.Count(d => d.WorkTime < d.ExpectedWorkTime),
        };
    }
}

/// <summary>
/// One group's figures in the overtime report, in seconds and days.
/// </summary>
public class OvertimeRowViewModel
{
    public string GroupId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public int? WorkDaysWorkTime { get; set; }
    public int? TotalWorkTime { get; set; }
    public int? TotalWorkDays { get; set; }
    public int? TotalExpectedWorkDays { get; set; }
    public int? ExpectedWorkTime { get; set; }
    public int? WorkFreeDaysWorkTime { get; set; }
    public int? WorkFreeDays { get; set; }
    public int? Overtime { get; set; }
    public int? TotalDaysOver { get; set; }
    public int? TotalDaysUnder { get; set; }
    public int? GroupExpectedWorkTime { get; set; }
}
