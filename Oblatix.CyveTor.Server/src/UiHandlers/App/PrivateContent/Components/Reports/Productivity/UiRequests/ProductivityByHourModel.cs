/*
 * Builds an hourly productivity chart. Raw times are summed into a lookup by type and then by
 * hour. Each productive or unproductive type name becomes one series of signed hour totals, and it
 * is paired with display-hour labels for the shifted day.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests
{
    public record ProductivityByHourModel(int[] DisplayHours, ProductivityByHourChartModel[] ChartData)
    {
        public static ProductivityByHourModel Create(
            IEnumerable<ProductivityTypeName> productivityTypeNames,
            UserHourGroupTime<ProductivityType>[] times,
            DayStartShift dayStartShift)
        {
            // This two-level lookup sums time by type and then by hour, so several entries for the
            // same type and hour add together.
            var totalTimesByProductivityAndHour = times
                .GroupBy(t => t.GroupId)
                .ToDictionary(
                    g => g.Key,
                    g => g.GroupBy(t => t.Hour).ToDictionary(gh => gh.Key, gh => gh.Sum(t => t.TotalTime))
                );
            // Labels go past 23 when the day is shifted; a shift of 4 gives 4 through 27.
            var displayHours = Enumerable.Range(0, 24).Select(d => dayStartShift.Hours + d).ToArray();
            var chartData = productivityTypeNames
                .Where(p => p.ProductivityType is ProductivityType.Productive or ProductivityType.Unproductive)
                .Select(p => new ProductivityByHourChartModel(
                    p.Name,
                    totalTimesByProductivityAndHour.TryGetValue(p.ProductivityType, out var hours)
                        ? dayStartShift.GetHours().Select(h => h.Hour)
                            .Select(h => hours.TryGetValue(new TimeOnlyHours(h), out var timeSpan)
                                ? (p.ProductivityType == ProductivityType.Productive ? 1 : -1) * timeSpan.TotalHours
                                : 0d)
                            .Select(h => (decimal)h)
                            .ToArray()
                        : []
                ))
                .ToArray();
            return new ProductivityByHourModel(displayHours, chartData);
        }
    }
}
