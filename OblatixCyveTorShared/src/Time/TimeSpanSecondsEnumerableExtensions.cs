namespace Oblatix.CyveTor.Shared.Time;

public static class TimeSpanSecondsEnumerableExtensions
{
    /// <summary>The total of the durations; a null source gives zero.</summary>
    public static TimeSpanSeconds Sum(this IEnumerable<TimeSpanSeconds>? source) =>
        new(source?.Sum(s => s.TotalSeconds) ?? 0);

    /// <summary>The total of the durations; nulls are skipped and a null source gives zero.</summary>
    public static TimeSpanSeconds Sum(this IEnumerable<TimeSpanSeconds?>? source) =>
        new(source?.Sum(s => s?.TotalSeconds ?? 0) ?? 0);

    /// <summary>The total of the selected durations; a null source gives zero.</summary>
    public static TimeSpanSeconds Sum<T>(this IEnumerable<T>? source, Func<T, TimeSpanSeconds> selector) =>
        new(source?.Sum(s => selector(s).TotalSeconds) ?? 0);

    /// <summary>The total of the selected durations; nulls are skipped and a null source gives zero.</summary>
    public static TimeSpanSeconds Sum<T>(this IEnumerable<T>? source, Func<T, TimeSpanSeconds?> selector) =>
        new(source?.Sum(s => selector(s)?.TotalSeconds ?? 0) ?? 0);
}
