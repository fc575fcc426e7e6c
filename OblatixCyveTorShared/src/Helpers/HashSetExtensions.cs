namespace Oblatix.CyveTor.Shared.Helpers;

public static class HashSetExtensions
{
    /// <summary>The distinct keys the selector gives for the items.</summary>
    public static HashSet<TKey> ToHashSet<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) =>
        source.Select(keySelector).ToHashSet();
}
