namespace Oblatix.CyveTor.Shared.Helpers;

public static class EnumerableExtensions
{
    /// <summary>Runs the action for every item, in order.</summary>
    public static void Each<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }

    /// <summary>Runs the action for every item with its index, in order.</summary>
    public static void Each<T>(this IEnumerable<T> source, Action<T, int> action)
    {
        var index = 0;
        foreach (var item in source)
        {
            action(item, index++);
        }
    }

    /// <summary>True when the sequence is null or has no items.</summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source is null || !source.Any();

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class =>
        source.Where(item => item is not null)!;

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : struct =>
        source.Where(item => item.HasValue).Select(item => item!.Value);

    /// <summary>The distinct keys of the items.</summary>
    public static HashSet<TKey> ToHashSet<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) =>
        source.Select(keySelector).ToHashSet();

    /// <summary>The items in arrays of <paramref name="size"/> (the last one may be shorter).</summary>
    public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> source, int size) => source.Chunk(size);

    /// <summary>Equal when both are null, or both have the same items in the same order.</summary>
    public static bool NullableSequenceEqual<T>(this IEnumerable<T>? first, IEnumerable<T>? second) =>
        first is null ? second is null : second is not null && first.SequenceEqual(second);

    /// <summary>Equal when both are null, or both have equal items in the same order.</summary>
    public static bool StructuralEquals<T>(this T[]? first, T[]? second) => first.NullableSequenceEqual(second);

    /// <summary>Every integer from <paramref name="from"/> to <paramref name="to"/>, both included.</summary>
    public static IEnumerable<int> Through(this int from, int to)
    {
        for (long i = from; i <= to; i++)
        {
            yield return (int)i;
        }
    }

    /// <summary>Removes each of the items from the collection (items not in it are ignored).</summary>
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items.ToArray())
        {
            collection.Remove(item);
        }
    }
}
