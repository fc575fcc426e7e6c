using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Profiling;

/// <summary>
/// Times named tasks (<c>using var _ = Profiler.Task("X.Y");</c>). Tasks nest along the async
/// flow; the time of each task name is summed up, and <see cref="ProfilerController.Stop"/> writes
/// the sums to the application log. Root tasks slower than <see cref="SlowTaskThreshold"/> are
/// written to the debug log with their details.
/// </summary>
public static class Profiler
{
    private static readonly AsyncLocal<ProfilerTask?> CurrentTask = new();
    internal static readonly ConcurrentDictionary<string, TaskStatistics> Statistics = new();

    public static TimeSpan SlowTaskThreshold { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Starts a task inside the current one.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string name = "", string? info = null) =>
        Start(name, info, CurrentTask.Value);

    /// <summary>
    /// Starts a root task, outside whatever task is current (for background jobs).
    /// </summary>
    public static IDisposable NewTask(string name) => Start(name, null, null);

    /// <summary>
    /// Adds a detail to the current task.
    /// </summary>
    public static void Info(string name, string info)
    {
        if (CurrentTask.Value is { } task)
            task.AddInfo(name + "=" + info);
    }

    /// <summary>
    /// Writes an error to the application log and marks the current task as failed.
    /// </summary>
    public static void Error(Exception exception, string message)
    {
        CurrentTask.Value?.AddInfo("error=" + message);
        ApplicationLog.WriteError(exception, message);
    }

    public static void Error(string message)
    {
        CurrentTask.Value?.AddInfo("error=" + message);
        ApplicationLog.WriteError(message);
    }

    private static ProfilerTask Start(string name, string? info, ProfilerTask? parent)
    {
        var task = new ProfilerTask(name, parent);
        if (info is not null)
            task.AddInfo(info);
        CurrentTask.Value = task;
        return task;
    }

    internal sealed class TaskStatistics
    {
        public long Count;
        public long TotalTicks;
        public long MaxTicks;
    }

    private sealed class ProfilerTask(string name, ProfilerTask? parent) : IDisposable
    {
        private readonly long _started = Stopwatch.GetTimestamp();
        private List<string>? _infos;
        private int _disposed;

        public void AddInfo(string info)
        {
            lock (this)
            {
                (_infos ??= new List<string>()).Add(info);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            var elapsed = Stopwatch.GetElapsedTime(_started);
            var statistics = Statistics.GetOrAdd(name, _ => new TaskStatistics());
            Interlocked.Increment(ref statistics.Count);
            Interlocked.Add(ref statistics.TotalTicks, elapsed.Ticks);
            long max;
            while (elapsed.Ticks > (max = Interlocked.Read(ref statistics.MaxTicks)) &&
                   Interlocked.CompareExchange(ref statistics.MaxTicks, elapsed.Ticks, max) != max)
            {
            }

            if (CurrentTask.Value == this)
                CurrentTask.Value = parent;

            if (parent is null && elapsed > SlowTaskThreshold)
            {
                string details;
                lock (this)
                {
                    details = _infos is null ? "" : " (" + string.Join(", ", _infos) + ")";
                }

                ApplicationLog.WriteDebug($"Slow task {name}: {elapsed.TotalMilliseconds:0} ms{details}");
            }
        }
    }
}
