using System.Diagnostics;

namespace Oblatix.CyveTor.Shared;

public static class TaskExtensions
{
    /// <summary>
    /// Lets the task run on without waiting for it. A failure is written to the trace instead of
    /// going unobserved.
    /// </summary>
    public static void Forget(this Task task)
    {
        task.ContinueWith(
            t => Trace.TraceError("A background task failed: " + t.Exception),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public static void Forget<T>(this Task<T> task) => ((Task)task).Forget();

    public static void Forget(this ValueTask task) => task.AsTask().Forget();
}
