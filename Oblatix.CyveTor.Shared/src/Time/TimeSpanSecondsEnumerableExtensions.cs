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

    /// <summary>The average of the selected durations (whole seconds), nulls skipped; null when there are none.</summary>
    public static TimeSpanSeconds? Average<T>(this IEnumerable<T> source, Func<T, TimeSpanSeconds?> selector)
    {
        var values = source.Select(selector).Where(v => v.HasValue).Select(v => v!.Value.TotalSeconds).ToArray();
        return values.Length == 0 ? null : new TimeSpanSeconds((long)Math.Round(values.Average()));
    }

    /// <summary>The average of the selected durations (whole seconds); throws when there are none.</summary>
    public static TimeSpanSeconds Average<T>(this IEnumerable<T> source, Func<T, TimeSpanSeconds> selector) =>
        new((long)Math.Round(source.Select(s => selector(s).TotalSeconds).Average()));
}
