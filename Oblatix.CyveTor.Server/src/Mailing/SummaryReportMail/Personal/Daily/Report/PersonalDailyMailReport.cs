/*
 * Builds the sections of one user's daily summary mail from data loaded before construction:
 * per-day work summaries, hourly category and productivity times, workplace summaries and display
 * settings. The constructor only stores these, and each public Get method filters them by date and
 * returns one section, so the methods are independent and can be called in any order. Today's
 * values are compared with the previous work date's where one is given.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public class PersonalDailyMailReport
{
    private readonly DateOnly _today;
    /// <summary>
    /// Null when there is no previous work date, in which case every comparison section leaves its
    /// previous-day part null.
    /// </summary>
    private readonly DateOnly? _previousWorkDate;
    private readonly DayWorkSummary[] _dayWorkSummaries;
    private readonly IGlobalAppSettingsSnapshot _snapshot;
    private readonly ITranslation _translation;
    /// <summary>
    /// Hourly category times keyed by category id; only rows whose Date matches the requested day
    /// are used.
    /// </summary>
    private readonly UserHourGroupTime<int>[] _categoryTimes;
    private readonly IReadOnlyList<CategoryModel> _categories;
    private readonly int[] _categoryOrder;
    private readonly UserHourGroupTime<ProductivityType>[] _productivityTimes;
    private readonly ProductivityTypeName[] _productivityTypeNames;
    private readonly DayWorkplaceSummary[] _dayWorkplaceSummaries;

    public PersonalDailyMailReport(DateOnly today, DateOnly? previousWorkDate, DayWorkSummary[] dayWorkSummaries, IGlobalAppSettingsSnapshot snapshot,
        ITranslation translation, UserHourGroupTime<int>[] categoryTimes, IReadOnlyList<CategoryModel> categories, int[] categoryOrder,
        UserHourGroupTime<ProductivityType>[] productivityTimes, ProductivityTypeName[] productivityTypeNames, DayWorkplaceSummary[] dayWorkplaceSummaries)
    {
        _today = today;
        _previousWorkDate = previousWorkDate;
        _dayWorkSummaries = dayWorkSummaries;
        _snapshot = snapshot;
        _translation = translation;
        _categoryTimes = categoryTimes;
        _categories = categories;
        _categoryOrder = categoryOrder;
        _productivityTimes = productivityTimes;
        _productivityTypeNames = productivityTypeNames;
        _dayWorkplaceSummaries = dayWorkplaceSummaries;
    }

    public PersonalReportLeave GetUpcomingUserLeave() => PersonalReportHelper.GetUpcomingUserLeave(_dayWorkSummaries, _today, _translation);

    /// <summary>
    /// Either day is null when it has no work summary.
    /// </summary>
    public PersonalReportDailyComparison GetComparisonData()
    {
        var today = GetComparisonDataForRange(_today);
        var previousWorkDay = _previousWorkDate is null ? null : GetComparisonDataForRange(_previousWorkDate.Value);
        return new(today, previousWorkDay);
    }

    public PersonalReportDayOvertimeBalanceAndTotalHours GetWeekMonthOvertimeAndTotalHours()
    {
        var weekOvertime = TimeSpanSeconds.Zero;
        var weekWorkTime = TimeSpanSeconds.Zero;
        // Covers the current week up to, but not including, today; the week start follows the
        // configured first day of the week.
        foreach (var day in _dayWorkSummaries.Where(d => d.Date >= _today.WeekStart(_snapshot.GetGeneralFirstDayOfWeek()) && d.Date < _today))
        {
            weekOvertime += day.Overtime;
            weekWorkTime += day.WorkTime;
        }

        var monthOvertime = TimeSpanSeconds.Zero;
        var monthExpectedWorkTime = TimeSpanSeconds.Zero;
        var monthWorkTime = TimeSpanSeconds.Zero;
        // Same half-open range from the first of the month; today's figures are left out of both
        // totals.
        foreach (var day in _dayWorkSummaries.Where(d => d.Date >= _today.MonthStart() && d.Date < _today))
        {
            monthExpectedWorkTime += day.ExpectedWorkTime;
            monthWorkTime += day.WorkTime;
            monthOvertime += day.Overtime;
        }

        return new(
            weekOvertime,
            monthOvertime,
            weekWorkTime,
            monthWorkTime,
            monthExpectedWorkTime > TimeSpanSeconds.Zero);
    }

    public PersonalReportDayCategoriesComparison GetCategoriesComparison()
    {
        var today = GetTopCategoriesForRange(_today);
        var previousWorkDay = _previousWorkDate is null ? null : GetTopCategoriesForRange(_previousWorkDate.Value);

        // Null only when neither day has a category model, so the mail can drop the whole section.
        if (today is null && previousWorkDay is null)
            return null;

        return new(today, previousWorkDay);
    }

    public PersonalReportUntaggedTime GetUntaggedData()
    {
        // SingleOrDefault assumes at most one summary per date; with none, the untagged time
        // passed on is null.
        var todayData = _dayWorkSummaries.SingleOrDefault(d => d.Date == _today);
        var untaggedTime = todayData?.UntaggedTime;
        return new(untaggedTime);
    }

    private PersonalReportIntervalCategory[] GetTopCategoriesForRange(DateOnly date)
    {
        var intervalCategories = _categoryTimes.Where(d => d.Date == date).ToArray();
        var model = CategoriesDonutChartModel.Create(intervalCategories, _categories, _categoryOrder, _translation, _snapshot.GetDisplayDecimalSeparator(), _snapshot.GetDisplayStatisticsTimeSpanFormat());
        // Keeps at most the three largest non-zero shares; a null model gives null rather than an
        // empty array.
        var topCategories = model?.Values.Where(v => v.Percent > 0).OrderByDescending(v => v.Percent).Take(3).ToArray();
        if (topCategories is null)
            return null;

        // Convert.ToInt32 rounds half to even, so 12.5 percent becomes 12 and 13.5 becomes 14.
        return topCategories.Select(c => new PersonalReportIntervalCategory(c.Name, c.Color, Convert.ToInt32(c.Percent))).ToArray();
    }

    private PersonalReportDailyComparisonDay GetComparisonDataForRange(DateOnly date)
    {
        var dayData = _dayWorkSummaries.SingleOrDefault(d => d.Date == date);
        // A day without a work summary yields no comparison data at all, even if productivity or
        // workplace rows exist for it.
        if (dayData is null)
            return null;

        var overTime = dayData.Overtime;
        var dayDuration = dayData.DayDuration;
        var activeTime = dayData.ActiveTime;
        var dayIntervalStart = (TimeOnlyMinutes?)dayData.DayInterval?.Start;
        var dayIntervalEnd = (TimeOnlyMinutes?)dayData.DayInterval?.End;
        var productivityPerHours = _productivityTimes.Where(t => t.Date == date).ToArray();

        string mostProductiveIntervalMessage;
        // When the day has no tracked productivity time of any type, no message is shown.
        if (productivityPerHours.Sum(c => (int)(long)c.TotalTime) == 0)
        {
            mostProductiveIntervalMessage = null;
        }
        else
        {
            // Time exists but none of it is productive, so a dash is shown instead of an hour
            // range.
            var productive = productivityPerHours.Where(c => c.GroupId == ProductivityType.Productive).MaxBy(c => c.TotalTime);
            if (productive is null)
            {
                mostProductiveIntervalMessage = "-";
            }
            else
            {
                var productiveProductivityTypeName = _productivityTypeNames.FirstOrDefault(p => p.ProductivityType == ProductivityType.Productive)?.Name ?? string.Empty;

                // Only the single largest productive entry is charted, with the day-start shift
                // applied.
                var model = ProductivityByHourModel.Create(_productivityTypeNames, [productive], _snapshot.GetDayStartShift());
                // Picks the chart hour with the most productive time; OrderByDescending is stable,
                // so on a tie the earliest index wins.
                var mostProductiveHourIndex = model.ChartData.Single(d => d.Name == productiveProductivityTypeName).TotalHours
                    .Select((h, i) => new { Value = h, Hour = i }).OrderByDescending(h => h.Value).First().Hour;
                // DisplayHours maps the chart index back to a clock hour and may fall outside 0 to
                // 23 because of the day-start shift.
                var mostProductiveHourFromCardsStyles = model.DisplayHours[mostProductiveHourIndex];
                // Wraps the hour into 0 to 23, for example -2 becomes 22 and 25 becomes 1, so
                // TimeOnly does not throw.
                if (mostProductiveHourFromCardsStyles < 0)
                    mostProductiveHourFromCardsStyles += 24;
                if (mostProductiveHourFromCardsStyles >= 24)
                    mostProductiveHourFromCardsStyles %= 24;
                var mostProductiveFrom = new TimeOnly(mostProductiveHourFromCardsStyles, 0, 0);
                // The interval is one hour long; an hour of 23 ends at 0 instead of 24, which
                // TimeOnly cannot hold.
                var mostProductiveTo = new TimeOnly(mostProductiveHourFromCardsStyles == 23 ? 0 : mostProductiveHourFromCardsStyles + 1, 0, 0);

                string fromString, toString;
                if (_snapshot.GetDisplayHourFormat() == DisplayHourFormat.Hour24)
                {
                    fromString = mostProductiveFrom.ToString("HH:mm");
                    toString = mostProductiveTo.ToString("HH:mm");
                }
                else
                {
                    // The 12-hour form has no minutes, for example 9AM, and the AM/PM designator
                    // comes from the current culture.
                    fromString = mostProductiveFrom.ToString("htt");
                    toString = mostProductiveTo.ToString("htt");
                }

                // The translated text must contain {from} and {to} placeholders for the hour range
                // to appear.
                mostProductiveIntervalMessage = _translation.Translate("myDashboard.mostProductiveBetween")
                    .Replace("{from}", fromString).Replace("{to}", toString);
            }
        }

        var officeRemoteRate = _dayWorkplaceSummaries.SingleOrDefault(w => w.Date == date);
        var remoteTime = officeRemoteRate?.Remote?.ActiveTime;
        var officeTime = officeRemoteRate?.Office?.ActiveTime ?? TimeSpanSeconds.Zero;
        // Remote share in whole percent of office plus remote active time, e.g. 1 h remote and 3 h
        // office gives 100 * 3600 / 14400 = 25; it is 0 with no remote entry or no time at all,
        // and a missing office entry counts as zero.
        var remote = remoteTime is null || (long)(officeTime + remoteTime.Value) == 0 ? 0 : Convert.ToInt32(100 * (decimal)(long)remoteTime.Value / (int)(long)(officeTime + remoteTime)!.Value);

        // Missing day interval bounds fall back to midnight.
        return new(overTime, dayDuration, activeTime, dayIntervalStart ?? TimeOnlyMinutes.Midnight, dayData.ArrivedLate, dayIntervalEnd ?? TimeOnlyMinutes.Midnight, dayData.LeftEarly,
            mostProductiveIntervalMessage, remote);
    }
}
