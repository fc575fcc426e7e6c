namespace Oblatix.CyveTor.Shared.Sequences;

/// <summary>
/// In-process locks by name: one holder per name at a time.
/// </summary>
public class LockService
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new(StringComparer.Ordinal);

    /// <summary>
    /// Waits for the lock of the name; throws TimeoutException when it is not free within the
    /// timeout. Disposing the result frees it.
    /// </summary>
    public async Task<IDisposable> LockSingleAsync(string name, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(name, out var existing) ? existing : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            semaphore = entry.Semaphore;
            _locks[name] = (semaphore, entry.Users + 1);
        }

        bool acquired;
        try
        {
            acquired = await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Leave(name);
            throw;
        }
        if (!acquired)
        {
            Leave(name);
            throw new TimeoutException($"Lock '{name}' not acquired within {timeout}");
        }
        return new Releaser(this, name, semaphore);
    }

    private void Leave(string name)
    {
        lock (_locks)
        {
            var entry = _locks[name];
            if (entry.Users == 1)
                _locks.Remove(name);
            else
                _locks[name] = (entry.Semaphore, entry.Users - 1);
        }
    }

    private sealed class Releaser(LockService owner, string name, SemaphoreSlim semaphore) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            semaphore.Release();
            owner.Leave(name);
        }
    }
}
