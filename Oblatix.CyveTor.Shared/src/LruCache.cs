namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A thread-safe cache that keeps at most <see cref="Capacity"/> entries, dropping the least
/// recently used one when full, and forgets an entry <c>expiration</c> after it was stored.
/// A null capacity or expiration means no limit.
/// </summary>
public class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly object _sync = new();
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _entries;
    private readonly LinkedList<Entry> _usage = new();
    private readonly TimeSpan? _expiration;
    private readonly Func<DateTime> _utcNow;

    public LruCache(int? capacity = null, TimeSpan? expiration = null, IEqualityComparer<TKey>? comparer = null, Func<DateTime>? utcNow = null)
    {
        if (capacity is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "The capacity must not be negative.");
        }

        Capacity = capacity;
        _expiration = expiration;
        _entries = new Dictionary<TKey, LinkedListNode<Entry>>(comparer);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>The most entries kept; null for no limit.</summary>
    public int? Capacity { get; }

    /// <summary>The number of entries held now (expired ones included until looked up or collected).</summary>
    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _entries.Count;
            }
        }
    }

    public TValue this[TKey key]
    {
        get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The key '{key}' is not in the cache.");
        set => Add(key, value);
    }

    /// <summary>Stores the value (replacing an existing one) as the most recently used entry.</summary>
    public void Add(TKey key, TValue value)
    {
        lock (_sync)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                _usage.Remove(existing);
                _entries.Remove(key);
            }

            var node = _usage.AddFirst(new Entry(key, value, _expiration is null ? DateTime.MaxValue : _utcNow() + _expiration.Value));
            _entries[key] = node;
            while (Capacity is not null && _entries.Count > Capacity)
            {
                var last = _usage.Last!;
                _usage.RemoveLast();
                _entries.Remove(last.Value.Key);
            }
        }
    }

    /// <summary>Finds a stored, unexpired value and marks it as most recently used.</summary>
    public bool TryGetValue(TKey key, out TValue value)
    {
        lock (_sync)
        {
            if (_entries.TryGetValue(key, out var node))
            {
                if (node.Value.ExpiresUtc > _utcNow())
                {
                    _usage.Remove(node);
                    _usage.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }

                _usage.Remove(node);
                _entries.Remove(key);
            }

            value = default!;
            return false;
        }
    }

    /// <summary>The stored value, or a new one from <paramref name="create"/> that is then stored.</summary>
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> create)
    {
        lock (_sync)
        {
            if (TryGetValue(key, out var value))
            {
                return value;
            }

            value = create(key);
            Add(key, value);
            return value;
        }
    }

    public bool Remove(TKey key)
    {
        lock (_sync)
        {
            if (!_entries.Remove(key, out var node))
            {
                return false;
            }

            _usage.Remove(node);
            return true;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _entries.Clear();
            _usage.Clear();
        }
    }

    /// <summary>Drops every expired entry.</summary>
    public void CollectGarbage()
    {
        lock (_sync)
        {
            var now = _utcNow();
            foreach (var node in _entries.Values.Where(n => n.Value.ExpiresUtc <= now).ToArray())
            {
                _usage.Remove(node);
                _entries.Remove(node.Value.Key);
            }
        }
    }

    private sealed record Entry(TKey Key, TValue Value, DateTime ExpiresUtc);
}
