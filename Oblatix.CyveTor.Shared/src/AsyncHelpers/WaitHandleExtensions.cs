namespace Oblatix.CyveTor.Shared.AsyncHelpers;

public static class WaitHandleExtensions
{
    /// <summary>
    /// Waits without blocking a thread until the handle is signalled (true) or the timeout passes
    /// (false); the token cancels the wait.
    /// </summary>
    public static async Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ThreadPool.RegisterWaitForSingleObject(
            handle,
            (_, timedOut) => completion.TrySetResult(!timedOut),
            null,
            timeout,
            executeOnlyOnce: true);
        try
        {
            await using (cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken)))
            {
                return await completion.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            registration.Unregister(null);
        }
    }

    /// <summary>Signals the event; does nothing when it is already disposed.</summary>
    public static void SafeSet(this EventWaitHandle handle)
    {
        try
        {
            handle.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
