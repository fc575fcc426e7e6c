using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared;

public static class ConcurrentDictionaryExtensions
{
    /// <summary>Removes the given entries, each only while it still has the value given.</summary>
    public static void RemoveRange<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> entries)
        where TKey : notnull
    {
        foreach (var entry in entries.ToArray())
        {
            dictionary.TryRemove(entry);
        }
    }
}
