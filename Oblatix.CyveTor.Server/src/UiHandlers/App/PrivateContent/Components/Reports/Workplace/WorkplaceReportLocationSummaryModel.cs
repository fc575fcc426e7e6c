/*
 * Turns an aggregator's totals for one location into a summary row with day counts, minute-based
 * display times and a productive percentage computed from the second-based totals.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public record WorkplaceReportLocationSummaryModel(
    int AllWorkingDays,
    int SingleLocationDays,
    TimeSpanMinutes ActiveTime,
    TimeSpanMinutes ProductiveTime,
    TimeSpanMinutes UnproductiveTime,
    decimal? ProductivePercentage)
{
    public static WorkplaceReportLocationSummaryModel? Create(
        WorkplaceReportSummaryAggregator summaryAggregator,
        int multipleLocationDays,
        bool isProductivityDefined)
    {
        // When no days were aggregated there is no summary, and callers get null instead of a zero
        // row.
        if (summaryAggregator.DayCount <= 0)
            return null;

        var allWorkingDays = summaryAggregator.DayCount;
        // Days worked only at this location: DayCount 10 with 3 multi-location days gives 7.
        var singleLocationDays = summaryAggregator.DayCount - multipleLocationDays;
        var activeTime = summaryAggregator.ActiveTimeRangeDisplay;
        var productiveTime = summaryAggregator.ProductiveTimeRangeDisplay;
        var unproductiveTime = summaryAggregator.UnproductiveTimeRangeDisplay;

        // Uses the seconds totals rather than the minute display values, so the conversion for
        // display does not change the percentage.
        var productivePercentage = WorkplaceReportCalculator.ProductivePercentage(
            summaryAggregator.ProductiveTimeRangeForCalc,
            summaryAggregator.UnproductiveTimeRangeForCalc,
            isProductivityDefined);

        return new WorkplaceReportLocationSummaryModel(
            allWorkingDays,
            singleLocationDays,
            activeTime,
            productiveTime,
            unproductiveTime,
            productivePercentage
        );
    }
}
