/*
 * Adapts the generic reader to productivity reports by grouping time under each assignment's
 * ProductivityType, passing Uncategorized as the default group.
 */
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public static class UserHourGroupTimeReaderProductivityExtensions
{
    /// <returns>
    /// An <see cref="IAsyncEnumerable{T}"/> of <see cref="UserHourGroupTime{TGroupId}"/>, where the group ID is <see cref="ProductivityType"/>.
    /// </returns>
    public static async IAsyncEnumerable<UserHourGroupTime<ProductivityType>> GetProductivityAsync(
        this UserHourGroupTimeReader reader,
        UserHourGroupTimeQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Through EnumeratorCancellation, the token here also includes any token the caller
        // supplies via WithCancellation, and it is forwarded to the inner reader.
        await foreach (UserHourGroupTime<ProductivityType> value in
            reader.GetAsync<ProductivityType>(query, assignment => assignment.ProductivityType, ProductivityType.Uncategorized, cancellationToken)
                .ConfigureAwait(false))
        {
            yield return value;
        }
    }
}
