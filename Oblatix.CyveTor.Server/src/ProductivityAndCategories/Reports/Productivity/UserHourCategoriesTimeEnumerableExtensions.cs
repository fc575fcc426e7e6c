/*
 * Totals per-group hourly times by category id and projects those totals onto a caller-chosen list
 * of categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public static class UserHourCategoriesTimeEnumerableExtensions
{
    /// <summary>
    /// Results follow categoryIds order, and ids with no time yield Zero; for example, ids [3, 7]
    /// with only 3 present give [total for 3, Zero]. Times for ids not listed are dropped.
    /// </summary>
    public static TResult SumCategoryTimes<TResult>
        (this IEnumerable<UserHourGroupTime<int>> source, IReadOnlyCollection<int> categoryIds,
            Func<IEnumerable<TimeSpanSeconds>, TResult> createResult)
    {
        // Grouping yields unique ids, so ToDictionary cannot hit duplicate keys.
        var totalTimeByCategoryId = source.TotalTimeByCategoryId().ToDictionary(ct => ct.Id, ct => ct.TotalTime);
        return createResult(categoryIds.Select(id => totalTimeByCategoryId.GetValueOrDefault(id, TimeSpanSeconds.Zero)));
    }

    public static IEnumerable<(int Id, TimeSpanSeconds TotalTime)> TotalTimeByCategoryId
        (this IEnumerable<UserHourGroupTime<int>> source)
        => source.GroupBy(t => t.GroupId)
            .Select(g => (g.Key, TotalTime: g.Sum(t => t.TotalTime)));
}
