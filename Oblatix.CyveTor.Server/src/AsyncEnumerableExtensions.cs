namespace Oblatix.CyveTor.Server;

/// <summary>
/// The form ToDictionaryAsync(keySelector, cancellationToken) that the server's callers use; the
/// .NET one takes an optional comparer before the token.
/// </summary>
public static class AsyncEnumerableExtensions
{
    public static ValueTask<Dictionary<TKey, TSource>> ToDictionaryAsync<TSource, TKey>(
        this IAsyncEnumerable<TSource> source,
        Func<TSource, TKey> keySelector,
        CancellationToken cancellationToken)
        where TKey : notnull
        => System.Linq.AsyncEnumerable.ToDictionaryAsync(source, keySelector, comparer: null, cancellationToken);
}
