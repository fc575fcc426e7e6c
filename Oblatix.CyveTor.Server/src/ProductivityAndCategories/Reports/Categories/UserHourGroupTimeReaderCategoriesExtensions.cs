/*
 * Narrows the generic hourly time reader to categories by streaming each row from reader.GetAsync,
 * keyed by the activity's CategoryId.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;

public static class UserHourGroupTimeReaderCategoriesExtensions
{
    public static async IAsyncEnumerable<UserHourGroupTime<int>> GetCategoriesAsync(this UserHourGroupTimeReader reader,
        UserHourGroupTimeQuery query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserHourGroupTimeReaderCategoriesExtensions.GetCategoriesAsync", null);

        // CategoryIds.Ignore is passed with the key selector. Through EnumeratorCancellation, the
        // token reaches both the inner reader and this enumeration.
        await foreach (var t in reader.GetAsync(query, a => a.CategoryId, CategoryIds.Ignore, cancellationToken).ConfigureAwait(false))
        {
            yield return t;
        }
    }
}
