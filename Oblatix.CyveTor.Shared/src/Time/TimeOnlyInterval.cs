namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A span of time within one shifted day, from <see cref="Start"/> to <see cref="End"/> (times of
/// day). It may run over midnight when the day start is shifted (23:00 to 02:00 with a +4h shift).
/// A span whose start and end are both the day start covers the whole day.
/// </summary>
public record TimeOnlyInterval(TimeOnlySeconds Start, TimeOnlySeconds End)
{
    /// <summary>The common part of both spans of the same shifted day, or null when they do not overlap.</summary>
    public TimeOnlyInterval? Intersect(TimeOnlyInterval? other, DayStartShift dayStartShift)
    {
        if (other is null)
        {
            return null;
        }

        var a = ElapsedInterval.From(this, dayStartShift);
        var b = ElapsedInterval.From(other, dayStartShift);
        var start = Math.Max(a.Start, b.Start);
        var end = Math.Min(a.End, b.End);
        return start < end ? new ElapsedInterval(start, end).ToTimeOnlyInterval(dayStartShift) : null;
    }

    /// <summary>
    /// The part of this span that falls within the hours of the day, or null when none does. When
    /// the hours run over the day start and the span meets both ends, the larger part is kept.
    /// </summary>
    public TimeOnlyInterval? Intersect(TimeOnlyHoursInterval? hoursOfDay, DayStartShift dayStartShift)
    {
        if (hoursOfDay is null)
        {
            return this;
        }

        var span = ElapsedInterval.From(this, dayStartShift);
        var hoursStart = hoursOfDay.From.ToTimeOnlySeconds().StartTimeToElapsedSinceDayStart(dayStartShift).TotalSeconds;
        var hoursEnd = hoursStart + hoursOfDay.LengthInSeconds;
        ElapsedInterval? best = null;
        foreach (var offset in new[] { 0L, -TimeOnlySeconds.SecondsPerDay })
        {
            var start = Math.Max(span.Start, hoursStart + offset);
            var end = Math.Min(span.End, hoursEnd + offset);
            if (start < end && (best is null || end - start > best.Value.Length))
            {
                best = new ElapsedInterval(start, end);
            }
        }

        return best?.ToTimeOnlyInterval(dayStartShift);
    }
}

/// <summary>
/// A span within a shifted day as seconds elapsed since the day start (0 to 86400); used to order
/// and combine <see cref="TimeOnlyInterval"/>s of one day.
/// </summary>
internal readonly record struct ElapsedInterval(long Start, long End)
{
    public long Length => End - Start;

    public static ElapsedInterval From(TimeOnlyInterval interval, DayStartShift dayStartShift)
    {
        var start = interval.Start.StartTimeToElapsedSinceDayStart(dayStartShift).TotalSeconds;
        var end = interval.End.EndTimeToElapsedSinceDayStart(dayStartShift).TotalSeconds;
        // A start and end on the same time (not the day start) is an empty span.
        return end < start || (interval.Start == interval.End && start != 0)
            ? new ElapsedInterval(start, start)
            : new ElapsedInterval(start, end);
    }

    public TimeOnlyInterval ToTimeOnlyInterval(DayStartShift dayStartShift) =>
        new(new TimeSpanSeconds(Start).ElapsedSinceDayStartToStartTime(dayStartShift),
            new TimeSpanSeconds(End).ElapsedSinceDayStartToEndTime(dayStartShift));
}
