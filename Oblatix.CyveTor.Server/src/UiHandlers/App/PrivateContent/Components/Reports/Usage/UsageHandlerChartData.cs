/*
 * Copies a usage chart model into a UI record. It keeps the maximum user count and the average
 * start, end and duration times, all in seconds. Each item becomes an interval start minute paired
 * with its average activity count, and a null model gives null.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public record UsageHandlerChartData(int MaxUsers, UsageHandlerChartDataItem[] Items, int AverageStartTimeInSeconds,
    int AverageEndTimeInSeconds, int AverageDurationInSeconds)
{
    public static UsageHandlerChartData? CreateFromResult(UsageChartData? model)
    {
        if (model == null)
        {
            return null;
        }

        // ToArray runs the projection at once, so the record holds a fixed array rather than a
        // deferred query over model.Items.
        return new UsageHandlerChartData(model.MaxUsers,
            model.Items.Select(x =>
                new UsageHandlerChartDataItem(x.IntervalStartInMinute, x.AverageActivityCount)).ToArray(),
            model.AverageStartTimeInSeconds, model.AverageEndTimeInSeconds, model.AverageDurationInSeconds);
    }
}

public record UsageHandlerChartDataItem(int IntervalStartInMinute, double AverageActivityCount);
