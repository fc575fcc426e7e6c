/*
 * Orders categories by total recorded time and returns their positions in the input sequence, not
 * their ids.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public static class CategoryEnumerableExtensions
{
    public static IEnumerable<int> GetOrderByTotalTimeDescending(
        this IEnumerable<int> categoryIds,
        IEnumerable<UserHourGroupTime<int>> times)
    {
        // Maps each category id to its position in the input. A duplicate id makes ToDictionary
        // throw.
        var categoryIndexById = categoryIds.Select(KeyValuePair.Create).ToDictionary();
        var orderedCategoryIds = times.TotalTimeByCategoryId().OrderByDescending(ct => ct.Item2)
            .ThenBy(ct => ct.Item1).Select(ct => ct.Item1);

        // Remove yields each position once and skips ids in the times that are absent from the
        // input.
        foreach (var categoryId in orderedCategoryIds)
            if (categoryIndexById.Remove(categoryId, out var index))
                yield return index;

        // Categories with no time come last, by ascending id. For ids [7,3,5] with totals 5:10 and
        // 7:10, the result is 2, 0, 1.
        foreach (var categoryIndex in categoryIndexById.OrderBy(kv => kv.Key).Select(kv => kv.Value))
            yield return categoryIndex;
    }
}
