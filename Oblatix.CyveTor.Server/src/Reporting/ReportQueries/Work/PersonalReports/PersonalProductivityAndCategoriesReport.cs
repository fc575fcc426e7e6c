/*
 * Builds a personal dashboard's productivity and category figures from time records that are
 * already loaded, comparing a current date range with a previous one. The constructor only stores
 * its inputs. Each public method filters the stored productivity or category times by date and
 * works out figures for both ranges, or for today against the latest earlier working day.
 * Productivity percentages are the seconds summed by SumProductivityTimes as a share of all
 * tracked seconds, rounded to whole numbers. The busiest productive hour is read from an
 * hour-by-hour chart and formatted to the user's hour format. No field changes after construction,
 * so the methods can run in any order and more than once.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports
{
    public class PersonalProductivityAndCategoriesReport
    {
        /// <summary>
        /// GetTodayProductivity matches records to this date, and the previous working day is
        /// looked for strictly before it.
        /// </summary>
        private readonly DateOnly                                                         _today;
        /// <summary>
        /// Both ranges are inclusive at each end, because every filter uses Start &lt;= Date &lt;=
        /// End.
        /// </summary>
        private readonly Interval<DateOnly>                                           _currentRange;
        private readonly Interval<DateOnly>                                           _previousRange;
        private readonly UserHourGroupTime<int>[]                                         _categoryTimes;
        private readonly System.Collections.Generic.IReadOnlyList<CategoryModel> _categories;
        /// <summary>
        /// This is passed unchanged to CategoriesDonutChartModel.Create, together with the category
        /// list and the time records.
        /// </summary>
        private readonly int[]                                                            _categoryOrder;
        private readonly UserHourGroupTime<ProductivityType>[]                                              _productivityTimes;
        private readonly ProductivityTypeName[]                                                                                        _productivityTypeNames;
        private readonly PersonalReportSettings                                                                                        _workSettings;
        /// <summary>
        /// These summaries are used only to find the previous working day, through their
        /// ShouldBeAtWork flag.
        /// </summary>
        private readonly DayWorkSummary[]                                            _dayWorkSummaries;
        private readonly ITranslation                                  _translation;

        public PersonalProductivityAndCategoriesReport(
            DateOnly today
            , Interval<DateOnly> currentRange
            , Interval<DateOnly> previousRange
            , DayWorkSummary[] dayWorkSummaries
            , ITranslation translation
            , UserHourGroupTime<int>[] categoryTimes
            , System.Collections.Generic.IReadOnlyList<CategoryModel> categories
            , int[] categoryOrder
            , UserHourGroupTime<ProductivityType>[] productivityTimes
            , ProductivityTypeName[] productivityTypeNames
            , PersonalReportSettings workSettings
        )
        {
            _today             = today;
            _currentRange      = currentRange;
            _previousRange     = previousRange;
            _dayWorkSummaries  = dayWorkSummaries;
            _translation       = translation;
            _categoryTimes     = categoryTimes;
            _categories        = categories;
            _categoryOrder     = categoryOrder;
            _productivityTimes = productivityTimes;
            _productivityTypeNames = productivityTypeNames;
            _workSettings      = workSettings;
        }

        /// <summary>
        /// Both ranges are always returned. A range with no tracked time carries a null percentage
        /// instead of 0.
        /// </summary>
        public PersonalProductivityAndCategoriesReportComparison GetComparisonData()
        {
            var currentRange  = GetComparisonDataForRange(_currentRange);
            var previousRange = GetComparisonDataForRange(_previousRange);

            return new PersonalProductivityAndCategoriesReportComparison(
                currentRange
                , previousRange
            );
        }

        /// <summary>
        /// One side can be null on its own when the donut chart model for that range is null; null
        /// is returned only when both sides are null.
        /// </summary>
        public PersonalReportCategoriesComparison? GetCategoriesComparison()
        {
            var currentRange  = GetTopCategoriesForRange(_currentRange);
            var previousRange = GetTopCategoriesForRange(_previousRange);

            if (currentRange == null && previousRange == null)
            {
                return null;
            }

            return new PersonalReportCategoriesComparison(
                currentRange
                , previousRange
            );
        }

        public PersonalReportTodayProductivity? GetTodayProductivity()
        {
            // Having no productivity records at all gives null, which callers can tell apart from
            // a day whose productivity is 0%.
            if (_productivityTimes.Length == 0)
            {
                return null;
            }

            // Sorting newest first and taking the first match picks the latest date before today
            // that is marked as a working day. The result is null if no such date exists.
            var previousWorkDay = _dayWorkSummaries
                .OrderByDescending(d => d.Date)
                .FirstOrDefault(d => d.Date < _today && d.ShouldBeAtWork)
                ?.Date;

            var todayProductivity = _productivityTimes
                .Where(t => t.Date == _today)
                .ToArray();

            // Each TotalTime is cast through long to int before summing, so the total is an int
            // sum of the day's records.
            var todayTotalProductivitySeconds = todayProductivity.Sum(t => (int)(long)t.TotalTime);

            // Zero tracked time gives 0 rather than dividing by zero. For example, 5400 productive
            // seconds out of 7200 gives 540000 / 7200 = 75. Convert.ToInt32 rounds a decimal to
            // the nearest integer, with ties going to the even number.
            var todayProductivityPct = todayTotalProductivitySeconds == 0
                ? 0
                : Convert.ToInt32(
                    (decimal)(long)todayProductivity.SumProductivityTimes<TimeSpanSeconds>((p, _) => p)
                    * 100 / (decimal) todayTotalProductivitySeconds
                );

            // Without an earlier working day the comparison value is 0, not null.
            if (previousWorkDay == null)
            {
                return new PersonalReportTodayProductivity(todayProductivityPct, 0);
            }

            var previousWorkDayProductivity = _productivityTimes
                .Where(t => t.Date == previousWorkDay)
                .ToArray();

            var previousWorkDayTotalProductivitySeconds = previousWorkDayProductivity.Sum(t => (int)(long)t.TotalTime);
            // A working day with no tracked time also compares as 0, which avoids dividing by zero
            // below.
            if (previousWorkDayTotalProductivitySeconds == 0)
            {
                return new PersonalReportTodayProductivity(todayProductivityPct, 0);
            }

            // This uses the same percentage formula as today's value, applied to the previous
            // working day's records.
            var previousWorkDayProductivity2 = Convert.ToInt32(
                (decimal)(long)previousWorkDayProductivity.SumProductivityTimes<TimeSpanSeconds>((p, _) => p)
                * 100 / (decimal) previousWorkDayTotalProductivitySeconds
            );

            return new PersonalReportTodayProductivity(
                todayProductivityPct
                , previousWorkDayProductivity2
            );
        }

        private PersonalProductivityAndCategoriesReportComparisonRange GetComparisonDataForRange(Interval<DateOnly> range)
        {
            // Both values come back null when the range has no tracked time.
            var (mostProductive, productivityPct) = GetProductivity(range);

            return new PersonalProductivityAndCategoriesReportComparisonRange(
                productivityPct
                , mostProductive
            );
        }

        private (string? mostProductive, int? productivityPct) GetProductivity(Interval<DateOnly> range)
        {
            var productivityTimes = _productivityTimes
                                                      .Where(d => d.Date >= range.Start && d.Date <= range.End)
                                                      .ToArray();

            var totalProductivitySeconds = productivityTimes.Sum(t => (int)(long)t.TotalTime);

            int? productivityPct;
            string? mostProductive;

            // Both results stay null here, so the comparison range shows no percentage and no
            // busiest hour.
            if (totalProductivitySeconds == 0)
            {
                productivityPct = null;
                mostProductive  = null;
            }
            else
            {
                productivityPct = Convert.ToInt32(
                    (decimal)(long)productivityTimes.SumProductivityTimes<TimeSpanSeconds>((p, _) => p)
                    * 100 / (decimal) totalProductivitySeconds
                );

                // This looks up the display name of the Productive type and uses an empty string
                // if none is configured. It is then used to find the matching chart series.
                var productiveProductivityTypeName = _productivityTypeNames
                    .FirstOrDefault(p => p.ProductivityType == ProductivityType.Productive)
                    ?.Name ?? string.Empty;

                var productivityByHourModel = ProductivityByHourModel.Create(
                    _productivityTypeNames
                    , productivityTimes
                    , _workSettings.DayStartShift
                );

                // Single needs exactly one chart series with this name and throws otherwise. The
                // index i is the position in TotalHours, and DisplayHours turns it into a clock
                // hour later. OrderByDescending is a stable sort, so on a tie the earliest
                // position wins.
                var productiveByHour = productivityByHourModel.ChartData
                    .Single(d => d.Name == productiveProductivityTypeName)
                    .TotalHours
                    .Select((h, i) => new { Hour = i, Value = h })
                    .OrderByDescending(h => h.Value)
                    .FirstOrDefault();

                // FirstOrDefault gives null only when the series has no hours at all, and the
                // busiest hour then shows as "-".
                if (productiveByHour == null)
                {
                    return (
                               "-"
                               , productivityPct
                           );
                }

                // Display hours can fall outside 0 to 23 after the day-start shift, so they are
                // wrapped back into that range. For example, -2 becomes 22 and 26 becomes 2.
                var hour = productivityByHourModel.DisplayHours[productiveByHour.Hour];
                if (hour < 0)
                {
                    hour += 24;
                }
                if (hour >= 24)
                {
                    hour %= 24;
                }

                var displayTime   = new TimeOnlyHours(hour);
                // With "HH:mm", hour 14 shows as 14:00. With "htt" it shows as an hour plus the
                // culture's AM/PM designator, such as 2PM.
                var format        = _workSettings.DisplayHourFormat == DisplayHourFormat.H24 ? "HH:mm" : "htt";
                var fromDateFinal = ((TimeOnly)displayTime).ToString(format);
                var toDateFinal   = ((TimeOnly)displayTime.AddHours(1)).ToString(format);
                // The translated text must contain the {from} and {to} placeholders, which are
                // swapped for the start of the busiest hour and the hour after it.
                mostProductive = _translation.Translate("myDashboard.mostProductiveBetween")
                    .Replace("{from}", fromDateFinal)
                    .Replace("{to}", toDateFinal);
            }
            
            return (
                mostProductive
                , productivityPct
            );
        }

        /// <summary>
        /// Returns up to three categories with a positive share, largest first. It returns null
        /// when the donut chart model for the range is null.
        /// </summary>
        private PersonalReportCategoriesComparisonCategory[]? GetTopCategoriesForRange(Interval<DateOnly> interval)
        {
            var categories = _categoryTimes
                .Where(d => d.Date >= interval.Start && d.Date <= interval.End)
                .ToArray();

            var donutChart = CategoriesDonutChartModel.Create(
                categories
                , _categories
                , _categoryOrder
                , _translation
                , _workSettings.DecimalSeparator
                , _workSettings.TimeSpanFormat
            );

            // Categories at 0% are dropped before sorting. Each percentage is rounded to the
            // nearest whole number by Convert.ToInt32, with ties going to the even number.
            return donutChart?.Values
                .Where(v => v.Percent > 0)
                .OrderByDescending(v => v.Percent)
                .Take(3)
                .Select(
                    c => new PersonalReportCategoriesComparisonCategory(
                        c.Name
                        , c.Color
                        , Convert.ToInt32(c.Percent)
                    )
                )
                .ToArray();
        }
    }

    /// <summary>
    /// Pairs the figures for the current range with those for the previous range, in that order.
    /// </summary>
    public record PersonalProductivityAndCategoriesReportComparison(
        PersonalProductivityAndCategoriesReportComparisonRange CurrentComparisonRange
        , PersonalProductivityAndCategoriesReportComparisonRange PreviousComparisonRange
    );

    /// <summary>
    /// Holds one range's productivity percentage and the formatted busiest-hour text, or "-" when
    /// no hour could be picked.
    /// </summary>
    public record PersonalProductivityAndCategoriesReportComparisonRange(
        int? ProductivityPct
        , string MostProductive
    );
}
