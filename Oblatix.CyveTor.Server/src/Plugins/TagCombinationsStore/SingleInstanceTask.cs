namespace Oblatix.CyveTor.Plugins.TagCombinationsStore;

/// <summary>
/// Lets one run of an action through at a time, for the tag-combination updaters whose full and
/// last-hour passes share one guard.
/// </summary>
public class SingleInstanceTask
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Runs the action when no other run is going on and returns true. When one is, it returns
    /// false at once, or, with waitIfRunning, waits for that run to end and then runs.
    /// </summary>
    public async Task<bool> ExecuteIfNotRunningAsync(Func<Task> action, bool waitIfRunning)
    {
        if (waitIfRunning)
            await _semaphore.WaitAsync().ConfigureAwait(false);
        else if (!await _semaphore.WaitAsync(0).ConfigureAwait(false))
            return false;

        try
        {
            await action().ConfigureAwait(false);
            return true;
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
