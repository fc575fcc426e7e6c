namespace Oblatix.CyveTor.Shared.AsyncHelpers;

/// <summary>
/// An awaitable lock per key: callers with the same key wait for each other, callers with other
/// keys do not. With <c>lockPerKey</c> false every key shares one lock. Keys are compared
/// ordinally; a key's lock is dropped when nobody holds or waits for it.
/// </summary>
public sealed class AsyncLockWithKey
{
    private readonly bool _lockPerKey;
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public AsyncLockWithKey(bool lockPerKey = true)
    {
        _lockPerKey = lockPerKey;
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        var lockKey = _lockPerKey ? key : "";
        Entry entry;
        lock (_sync)
        {
            if (!_entries.TryGetValue(lockKey, out entry!))
            {
                entry = new Entry();
                _entries.Add(lockKey, entry);
            }

            entry.Users++;
        }

        try
        {
            await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Leave(lockKey, entry);
            throw;
        }

        return Disposable.Create(() =>
        {
            entry.Semaphore.Release();
            Leave(lockKey, entry);
        });
    }

    private void Leave(string key, Entry entry)
    {
        lock (_sync)
        {
            if (--entry.Users == 0)
            {
                _entries.Remove(key);
            }
        }
    }

    private sealed class Entry
    {
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
        public int Users { get; set; }
    }
}
