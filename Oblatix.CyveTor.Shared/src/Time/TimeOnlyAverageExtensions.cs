namespace Oblatix.CyveTor.Shared.Time;

/// <summary>Averages of times of day within shifted days (a start at 23:00 and one at 01:00 average to 00:00).</summary>
public static class TimeOnlyAverageExtensions
{
    /// <summary>The average of the start times, measured from the day start; nulls are skipped, null when none.</summary>
    public static TimeOnlySeconds? AverageStartTime<T>(this IEnumerable<T> source, Func<T, TimeOnlySeconds?> selector, DayStartShift dayStartShift)
    {
        var elapsed = source.Select(selector).Where(t => t.HasValue)
            .Select(t => t!.Value.StartTimeToElapsedSinceDayStart(dayStartShift).TotalSeconds).ToArray();
        return elapsed.Length == 0 ? null : new TimeSpanSeconds((long)Math.Round(elapsed.Average())).ElapsedSinceDayStartToStartTime(dayStartShift);
    }

    public static TimeOnlySeconds AverageStartTime<T>(this IEnumerable<T> source, Func<T, TimeOnlySeconds> selector, DayStartShift dayStartShift) =>
        source.AverageStartTime(s => (TimeOnlySeconds?)selector(s), dayStartShift)
        ?? throw new InvalidOperationException("No times to average.");

    /// <summary>The average of the end times, measured from the day start (the day start ends the day); nulls are skipped, null when none.</summary>
    public static TimeOnlySeconds? AverageEndTime<T>(this IEnumerable<T> source, Func<T, TimeOnlySeconds?> selector, DayStartShift dayStartShift)
    {
        var elapsed = source.Select(selector).Where(t => t.HasValue)
            .Select(t => t!.Value.EndTimeToElapsedSinceDayStart(dayStartShift).TotalSeconds).ToArray();
        return elapsed.Length == 0 ? null : new TimeSpanSeconds((long)Math.Round(elapsed.Average())).ElapsedSinceDayStartToEndTime(dayStartShift);
    }

    public static TimeOnlySeconds AverageEndTime<T>(this IEnumerable<T> source, Func<T, TimeOnlySeconds> selector, DayStartShift dayStartShift) =>
        source.AverageEndTime(s => (TimeOnlySeconds?)selector(s), dayStartShift)
        ?? throw new InvalidOperationException("No times to average.");
}
