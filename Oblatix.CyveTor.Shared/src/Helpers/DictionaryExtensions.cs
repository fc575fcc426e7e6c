namespace Oblatix.CyveTor.Shared.Helpers;

public static class DictionaryExtensions
{
    /// <summary>Removes the entries with the given keys (missing keys are ignored).</summary>
    public static void RemoveRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys)
    {
        foreach (var key in keys.ToArray())
        {
            dictionary.Remove(key);
        }
    }

    /// <summary>Removes the given entries (by key; missing keys are ignored).</summary>
    public static void RemoveRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> entries) =>
        dictionary.RemoveRange(entries.Select(e => e.Key));
}
