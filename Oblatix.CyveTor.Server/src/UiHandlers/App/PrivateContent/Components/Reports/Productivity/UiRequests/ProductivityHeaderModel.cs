/*
 * Builds the productivity report header: total productive and total unproductive time, summed from
 * per-user hourly productivity times.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityHeaderModel(TimeSpanSeconds TotalProductive, TimeSpanSeconds TotalUnproductive)
{
    public static ProductivityHeaderModel Create(IEnumerable<UserHourGroupTime<ProductivityType>> times)
    {
        // SumProductivityTimes hands both totals to the lambda in (productive, unproductive)
        // order, which matches the record's parameter order; swapping them would mislabel the
        // totals.
        return times.SumProductivityTimes((productive, unproductive) => new ProductivityHeaderModel(productive, unproductive));
    }
}
