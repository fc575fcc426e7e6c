/*
 * Sums each user's hourly time by category and hour, then builds one chart series per category in
 * the given display order, with one value per hour of the shifted day.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoriesByHourModel(int[] DisplayHours, CategoriesByHourChartModel[] ChartData)
{
    public static CategoriesByHourModel Create(CategoryModel[] categories, int[] categoryDisplayOrder, UserHourGroupTime<int>[] times, DayStartShift dayStartShift)
    {
        // Nested lookup from category id to hour to summed time, so entries from many users for
        // the same category and hour merge into one total.
        var totalTimesByCategoryIdAndHour = times.GroupBy(t => t.GroupId).ToDictionary(g => g.Key, g => g.GroupBy(t => t.Hour).ToDictionary(g => g.Key, gh => gh.Sum(t => t.TotalTime)));

        // Axis labels start at the shift, so a shift of 6 gives the labels 6 through 29.
        var hours = Enumerable.Range(0, 24).Select(d => dayStartShift.Hours + d).ToArray();

        // A category with no times at all gets an empty series instead of a zero-filled one, while
        // hours missing from the lookup read as 0.
        var chartData = categoryDisplayOrder.Select(index => categories[index])
            .Where(c => !(c.Id == CategoryIds.Ignore)) // Ignore category must not be displayed in the chart 
            .Select(c => new CategoriesByHourChartModel(c.Name, c.Color, totalTimesByCategoryIdAndHour.TryGetValue(c.Id, out var hours)
                ? dayStartShift.GetHours()
                    .Select(h => h.Hour)
                    .Select(h => hours.TryGetValue(new(h), out var time) ? time.TotalHours : 0)
                    .Select(h => (decimal)h)
                    .ToArray()
                : []))
            .ToArray();

        return new(hours, chartData);
    }
}

public record CategoriesByHourChartModel(string Name, string Color, decimal[] TotalHours);
