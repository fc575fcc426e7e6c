/*
 * Builds personal dashboard report sections from a preloaded array of per-day work summaries. The
 * summaries are evaluated against a fixed today, a current and a previous date range, and per-user
 * report settings. Each public method filters the same array by date and reduces it to one result
 * record: upcoming leave, the range comparison, late and early days, work time against expected
 * time, untagged time, three-month work history, today's summary and overtime balances. The
 * instance holds no mutable state, so the methods can be called in any order. The methods that
 * look days up by date need exactly one summary per date across the windows they use.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public class PersonalDayWorkSummaryReport
{
    private readonly DateOnly _today;
    private readonly Interval<DateOnly> _currentRange;
    private readonly Interval<DateOnly> _previousRange;
    private readonly PersonalReportSettings _workSettings;
    private readonly DayWorkSummary[] _dayWorkSummaries;
    private readonly ITranslation _translation;

    public PersonalDayWorkSummaryReport(DateOnly today, Interval<DateOnly> currentRange, Interval<DateOnly> previousRange, DayWorkSummary[] dayWorkSummaries, ITranslation translation, PersonalReportSettings workSettings)
    {
        _today = today;
        _currentRange = currentRange;
        _previousRange = previousRange;
        _dayWorkSummaries = dayWorkSummaries;
        _translation = translation;
        _workSettings = workSettings;
    }

    public PersonalReportLeave GetUpcomingUserLeave()
    {
        var report = PersonalReportHelper.GetUpcomingUserLeave(_dayWorkSummaries, _today, _translation);

        // The null-forgiving operator only silences the nullable warning, so a null from the
        // helper is returned as is.
        return report!;
    }

    public PersonalDayWorkSummaryReportComparison GetComparisonData()
    {
        // Both ranges go through the same aggregation, so the two halves of the comparison are
        // built identically.
        var comparisonRangeCurrent = GetComparisonDataForRange(_currentRange);
        var comparisonRangePrevious = GetComparisonDataForRange(_previousRange);

        return 
        new PersonalDayWorkSummaryReportComparison(comparisonRangeCurrent, comparisonRangePrevious);
    }

    private PersonalDayWorkSummaryReportComparisonRange GetComparisonDataForRange(Interval<DateOnly> range)
    {
        // Range bounds are inclusive at both ends.
        var summariesInRange = _dayWorkSummaries
            .Where(d => d.Date >= range.Start && d.Date <= range.End)
            .ToArray();

        var expectedHours = summariesInRange.Sum(d => (decimal)d.DayDuration.TotalHours);
        // Gives the share of expected hours that were active, as a whole percentage: 12 active
        // hours against 16 expected gives 12 * 100 / 16 = 75. A range with no expected hours
        // yields 0 instead of dividing by zero. Convert.ToInt32 rounds the decimal to the nearest
        // integer, with halves going to the even neighbour.
        var expectedTime = expectedHours == 0M 
        ? 0 
        : Convert.ToInt32((decimal)summariesInRange.Sum(d => d.ActiveTime).TotalHours * 100M / expectedHours);

        int numberOfDaysWorkedWhenExpected = 0;
        int numberOfDaysOnLeave = 0;
        int numberOfDaysDidNotWorkWhenExpected = 0;
        int numberOfDaysInsideExpectedWorktimeViolation = 0;

        int totalMinutesArrivedLate = 0;
        int totalMinutesLeftEarly = 0;

        TimeSpanSeconds totalOvertime = TimeSpanSeconds.Zero;
        foreach (var daySummary in summariesInRange)
        {
            // These two counters go up once per flagged day, so their totals are numbers of days.
            if (daySummary.ArrivedLate)
            {
                totalMinutesArrivedLate++;
            }
            if (daySummary.LeftEarly)
            {
                totalMinutesLeftEarly++;
            }
            // A day expected at work counts as worked when its active time is positive and as not
            // worked when it is zero. Leave is counted separately and can overlap either case.
            if (daySummary.ShouldBeAtWork && daySummary.ActiveTime > TimeSpanSeconds.Zero)
            {
                numberOfDaysWorkedWhenExpected++;
            }

            if (daySummary.LeaveType != null)
            {
                numberOfDaysOnLeave++;
            }

            if (daySummary.ShouldBeAtWork && daySummary.ActiveTime == TimeSpanSeconds.Zero)
            {
                numberOfDaysDidNotWorkWhenExpected++;
            }

            // Worktime violations and overtime only count for days strictly before today, so today
            // and any later days in the range add nothing to them.
            if (daySummary.Date < _today)
            {
                if (daySummary.WorkTimeViolation)
                {
                    numberOfDaysInsideExpectedWorktimeViolation++;
                }

                totalOvertime += daySummary.Overtime;
            }
        }

        var violations = new PersonalReportComparisonStartEndViolations(totalMinutesArrivedLate, totalMinutesLeftEarly);
        var status = new PersonalReportWorkStatusSingle(numberOfDaysWorkedWhenExpected, numberOfDaysOnLeave, numberOfDaysDidNotWorkWhenExpected);
        return new PersonalDayWorkSummaryReportComparisonRange(totalOvertime, expectedTime, violations, numberOfDaysInsideExpectedWorktimeViolation, status);
    }

    public PersonalReportStartEndViolations GetStartEndViolations()
    {
        // Dates come from the current range only and keep the order of the summary array.
        List<DateOnly> arrivedLate = new List<DateOnly>();
        List<DateOnly> leftEarly = new List<DateOnly>();
        foreach (var day in _dayWorkSummaries.Where(d => d.Date >= _currentRange.Start && d.Date <= _currentRange.End))
        {
            if (day.ArrivedLate)
            {
                arrivedLate.Add(day.Date);
            }

            if (day.LeftEarly)
            {
                leftEarly.Add(day.Date);
            }
        }

        return new PersonalReportStartEndViolations(arrivedLate, leftEarly);
    }

    public PersonalReportWorkTimeViolations GetWorkTimeViolations()
    {
        TimeSpanSeconds workTime = TimeSpanSeconds.Zero;
        TimeSpanSeconds expectedWorkTime = TimeSpanSeconds.Zero;
        foreach (var day in _dayWorkSummaries.Where(d => d.Date >= _currentRange.Start && d.Date <= _currentRange.End))
        {
            workTime = workTime.Add(day.WorkTime);
            expectedWorkTime = expectedWorkTime.Add(day.ExpectedWorkTime);
        }

        // The difference is negative when less was worked than expected; for example, 30h worked
        // against 40h expected gives -10h.
        return new PersonalReportWorkTimeViolations(workTime, expectedWorkTime, workTime - expectedWorkTime);
    }

    public PersonalReportUntaggedTime GetUntaggedTimeForLast3Months()
    {
        var last3Months = GetLast3MonthsInterval();
        // ToDictionary throws if two summaries share a date, and the indexer below throws if any
        // day of the three-month window has no summary.
        var computerUsageByDay = _dayWorkSummaries.ToDictionary(d => d.Date);
        var days = last3Months.Start.Through(last3Months.End)
            .Select(d => computerUsageByDay[d])
            .Select(ToUntaggedTimeDay)
            .ToArray();
        return new PersonalReportUntaggedTime(days, last3Months.Start, last3Months.End);
        // Maps a summary to its untagged-time row, deriving the day type from the work-free,
        // additional-work-day and weekend fields through the shared day-type model.
        PersonalReportUntaggedTimeDay ToUntaggedTimeDay(DayWorkSummary ds)
        {
            DayWorkTypeInfoModel dayWorkTypeInfo = DayWorkTypeInfoModel.CreateFromSingleDay(ds.WorkFreeDay, ds.AdditionalWorkDay, ds.IsWeekend);
            return new PersonalReportUntaggedTimeDay(ds.Date, ds.ComputerUsageDayDuration, ds.UntaggedTime, new DayWorkTypeInfoViewModel(dayWorkTypeInfo.Type.ToDayWorkTypeModel(), dayWorkTypeInfo.Name));
        }
    }

    public PersonalReportWorkHistory GetWorkHistoryForTheLast3Months()
    {
        var last3Months = GetLast3MonthsInterval();
        var computerUsageByDay = _dayWorkSummaries.ToDictionary(d => d.Date);
        var from = last3Months.Start;
        // The window end is already the last day of today's month, so taking its month end keeps
        // the same date.
        var to = last3Months.End.MonthEnd();
        var days = last3Months.Start.Through(last3Months.End)
            .Select(d => computerUsageByDay[d])
            .Select(ds => ToWorkHistoryDay(ds, _workSettings.FirstActiveDate, _today))
            .ToArray();
        // Week keys are clipped to the window, so a week that begins before the window's first day
        // is keyed from that first day instead. Every day of that week then shares one key. Month
        // keys need no clipping, because the window spans whole months.
        var weeks = GetPeriodModels(days, PersonalReportWorkHistoryPeriodEnum.Week, d => (DateOnlyHelper.Max(d.Date.WeekStart(_workSettings.FirstDayOfWeek), @from), DateOnlyHelper.Min(d.Date.WeekEnd(_workSettings.FirstDayOfWeek), to)));
        var months = GetPeriodModels(days, PersonalReportWorkHistoryPeriodEnum.Month, d => (d.Date.MonthStart(), d.Date.MonthEnd()));
        return new PersonalReportWorkHistory(from, to, days, weeks, months);
    }

    public DayWorkSummary GetTodayDaySummary()
    {
        // Single throws when today has no summary or has more than one.
        var today = _dayWorkSummaries.Single(d => d.Date == _today);
        return today;
    }

    public PersonalReportWeekMonthOvertimeBalance GetWeekMonthOvertimeBalance()
    {
        // Both balances run from the period start up to yesterday, leaving today out. On the first
        // day of a week or month the filter is empty, so that balance is zero.
        var weekOvertimeBalance = _dayWorkSummaries
            .Where(d => d.Date >= _today.WeekStart(_workSettings.FirstDayOfWeek) && d.Date < _today)
            .Sum(d => d.Overtime);
        var monthOvertimeBalance = _dayWorkSummaries
            .Where(d => d.Date >= _today.MonthStart() && d.Date < _today)
            .Sum(d => d.Overtime);
        return new PersonalReportWeekMonthOvertimeBalance(weekOvertimeBalance, monthOvertimeBalance);
    }

    private PersonalReportWorkHistoryPeriod[] GetPeriodModels(PersonalReportWorkHistoryDay[] days, PersonalReportWorkHistoryPeriodEnum period, Func<PersonalReportWorkHistoryDay, (DateOnly, DateOnly)> groupBy)
    {
        // GroupBy yields groups in order of first appearance and keeps input order within each
        // group, so the periods come out chronologically when the days are ordered.
        var weeks = days.GroupBy(groupBy).Select(g => CreateWorkHistoryPeriod(_today, period, _workSettings.ExpectedWorkTime.HasValue, g.Key.Item1, g.Key.Item2, g)).ToArray();
        return weeks;
    }

    private PersonalReportWorkHistoryPeriod CreateWorkHistoryPeriod(DateOnly date, PersonalReportWorkHistoryPeriodEnum personalDashboardWorkHistoryPeriod, bool expectedWorkTimeEnabled, DateOnly from, ///inclusive
    DateOnly to, ///inclusive
    IEnumerable<PersonalReportWorkHistoryDay> orderedDays)
    {
        TimeSpanSeconds sumWorkTime = TimeSpanSeconds.Zero;
        TimeSpanSeconds sumExpectedWorkTime = TimeSpanSeconds.Zero;
        TimeSpanSeconds sumOvertime = TimeSpanSeconds.Zero;
        foreach (var d in orderedDays)
        {
            sumWorkTime += d.WorkTime;
            sumExpectedWorkTime += d.ExpectedWorkTime;
            sumOvertime += d.Overtime;
        }

        // A period that starts after today gets null, meaning no verdict yet. When no expected
        // work time is configured, every other period counts as achieved. Otherwise the summed
        // work time must reach the summed expected time, so 38h against 40h gives false.
        bool? isExpectedWorktimeAchieved = date < from ? null : (expectedWorkTimeEnabled ? sumWorkTime >= sumExpectedWorkTime : true);

        return new PersonalReportWorkHistoryPeriod(personalDashboardWorkHistoryPeriod,
            from,
            to,
            sumWorkTime,
            sumExpectedWorkTime,
            sumOvertime,
            isExpectedWorktimeAchieved);
    }

    private PersonalReportWorkHistoryDay ToWorkHistoryDay(DayWorkSummary ds, DateOnly? firstActiveDate, DateOnly today)
    {
        var dayWorkTypeInfo = DayWorkTypeInfoModel.CreateFromSingleDay(ds.WorkFreeDay, ds.AdditionalWorkDay, ds.IsWeekend);

        var dayWorkTypeInfoViewModel = new DayWorkTypeInfoViewModel(dayWorkTypeInfo.Type.ToDayWorkTypeModel(), dayWorkTypeInfo.Name);

        // A day is flagged as before the first active date only when such a date is set; without
        // one, no day is flagged.
        return new PersonalReportWorkHistoryDay(ds.Date, dayWorkTypeInfoViewModel, ds.WorkTime, ds.ExpectedWorkTime, ds.Overtime, firstActiveDate.HasValue ? ds.Date < firstActiveDate.Value : false, LeaveTypeWithTranslatedName.Create(ds.LeaveType), ToWorkHistoryType(ds, today));
    }

    /// <summary>
    /// The checks run in priority order: leave first, then future days, then days before first
    /// activity, then weekends and work-free days not turned into additional work days, and last,
    /// days the person should be at work. Reordering them changes which status wins when several
    /// flags hold at once.
    /// </summary>
    private PersonalReportWorkHistoryType ToWorkHistoryType(DayWorkSummary ds, DateOnly today)
    {
        if (ds.LeaveType != null)
        {
            return PersonalReportWorkHistoryType.Leave;
        }

        if (ds.Date > today)
        {
            return PersonalReportWorkHistoryType.NoStatus;
        }

        if (!ds.IsAfterFirstActivityTime)
        {
            return PersonalReportWorkHistoryType.NotInsideFirstActiveTime;
        }

        if (ds.AdditionalWorkDay == null && (ds.IsWeekend || ds.IsWorkFreeDay))
        {
            if (ds.WorkTime > TimeSpanSeconds.Zero)
            {
                return PersonalReportWorkHistoryType.ExpectedWorktimeAchieved;
            }

            return PersonalReportWorkHistoryType.NoStatus;
        }

        if (ds.ShouldBeAtWork)
        {
            // A day expected at work with no recorded work time yields Unknown rather than
            // NotAchieved.
            if (ds.WorkTime == TimeSpanSeconds.Zero)
            {
                return PersonalReportWorkHistoryType.Unknown;
            }

            // The sign of the overtime decides the status: zero or positive overtime counts as
            // achieved.
            if (ds.Overtime >= TimeSpanSeconds.Zero)
            {
                return PersonalReportWorkHistoryType.ExpectedWorktimeAchieved;
            }

            if (ds.Overtime < TimeSpanSeconds.Zero)
            {
                return PersonalReportWorkHistoryType.ExpectedWorktimeNotAchieved;
            }
        }

        return PersonalReportWorkHistoryType.NoStatus;
    }

    private Interval<DateOnly> GetLast3MonthsInterval()
    {
        // Covers today's month and the two months before it, from the first day of the earliest
        // month to the last day of today's month.
        return Interval.Create(_today.MonthEnd().AddMonths(-2).MonthStart(), _today.MonthEnd());
    }
}
