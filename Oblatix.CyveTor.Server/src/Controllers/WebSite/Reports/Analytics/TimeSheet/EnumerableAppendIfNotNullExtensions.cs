namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public static class EnumerableAppendIfNotNullExtensions
{
    /// <summary>
    /// The sequence with the item added at its end, or the sequence unchanged when the item is null.
    /// </summary>
    public static IEnumerable<T> AppendIfNotNull<T>(this IEnumerable<T> source, T? item) where T : class
        => item is null ? source : source.Append(item);
}
