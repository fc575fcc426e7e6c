using System.Globalization;
using System.Text;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>
    /// Writes the application's running time and the tasks that took the most time in all, then
    /// clears the sums.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        var report = new StringBuilder();
        report.Append(CultureInfo.InvariantCulture, $"Application time: {getAppTime():g}");
        foreach (var (name, statistics) in Profiler.Statistics
                     .OrderByDescending(s => s.Value.TotalTicks)
                     .Take(20))
        {
            report.AppendLine();
            report.Append(CultureInfo.InvariantCulture,
                $"  {name}: {statistics.Count} x, {TimeSpan.FromTicks(statistics.TotalTicks).TotalMilliseconds:0} ms in all, {TimeSpan.FromTicks(statistics.MaxTicks).TotalMilliseconds:0} ms at most");
        }

        Profiler.Statistics.Clear();
        ApplicationLog.WriteInfo(report.ToString());
    }
}
