namespace Oblatix.CyveTor.Shared.Helpers;

public static class TaskHelper
{
    /// <summary>Makes the caller continue on the thread pool, so what follows does not run synchronously.</summary>
    public static async Task ForceYielding() => await Task.Yield();

    /// <summary>
    /// Delays between retries: the n-th retry (from 1) waits the n-th delay; later retries wait the last one.
    /// </summary>
    public sealed class TaskRetryDelays
    {
        private readonly TimeSpan[] _delays;

        public TaskRetryDelays(params TimeSpan[] delays)
        {
            if (delays.Length == 0)
            {
                throw new ArgumentException("At least one delay is needed.", nameof(delays));
            }

            _delays = delays;
        }

        public TimeSpan Get(int retry) => _delays[Math.Clamp(retry, 1, _delays.Length) - 1];
    }
}
