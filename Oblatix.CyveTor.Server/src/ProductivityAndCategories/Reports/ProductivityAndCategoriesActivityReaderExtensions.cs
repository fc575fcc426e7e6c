namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;


/// <summary>
/// Lets callers that only know the timeline type as a string read either activity stream.
/// </summary>
public static class ProductivityAndCategoriesActivityReaderExtensions
{
    /// <summary>
    /// Picks the group type from the timeline type string; the match is exact and case-sensitive,
    /// so only "CyveTor/Productivity" and "CyveTor/Categories" are accepted and anything else,
    /// including null, throws ArgumentException.
    /// </summary>
    public static IAsyncEnumerable<IProductivityAndCategoriesActivity> GetActivitiesAsync(
        this ProductivityAndCategoriesActivityReader activityReader,
        string timelineType,
        int userId,
        DateTime fromTime,
        DateTime toTime,
        string cacheId,
        CancellationToken cancellationToken = default)
        => timelineType switch
        {
            "CyveTor/Productivity" => activityReader
                .GetActivitiesAsync<Productivity.ProductivityGroup>(userId, fromTime, toTime, cacheId, cancellationToken),
            "CyveTor/Categories" => activityReader
                .GetActivitiesAsync<Categories.CategoryGroup>(userId, fromTime, toTime, cacheId, cancellationToken),
            _ => throw new ArgumentException("Invalid value: " + timelineType, nameof(timelineType)),
        };
}
