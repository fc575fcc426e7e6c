using System.Collections;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A read-only collection that keeps its own copy of the given items, duplicates included, so later
/// changes to the source list do not reach it.
/// </summary>
public class DuplicatesMakingCollection<T> : IReadOnlyCollection<T>
{
    private readonly List<T> _items;

    public DuplicatesMakingCollection(IEnumerable<T> items)
    {
        _items = new List<T>(items);
    }

    public int Count => _items.Count;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
