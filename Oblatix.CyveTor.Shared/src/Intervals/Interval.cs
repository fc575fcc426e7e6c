namespace Oblatix.CyveTor.Shared.Intervals;

/// <summary>
/// An interval from <see cref="Start"/> to <see cref="End"/>. Time intervals are read as
/// half-open (the end is the first moment not included); date intervals (DateOnly) as
/// including both ends, as their callers use them.
/// </summary>
public record Interval<T>(T Start, T End)
{
    private static readonly Comparer<T> Comparer = Comparer<T>.Default;

    /// <summary>True when the two intervals share at least one point (touching ends count).</summary>
    public bool Overlaps(Interval<T> other) =>
        Comparer.Compare(Start, other.End) <= 0 && Comparer.Compare(other.Start, End) <= 0;

    /// <summary>The common part of the two intervals, or null when they do not overlap.</summary>
    public Interval<T>? Intersect(Interval<T>? other)
    {
        if (other is null)
        {
            return null;
        }

        var start = Comparer.Compare(Start, other.Start) >= 0 ? Start : other.Start;
        var end = Comparer.Compare(End, other.End) <= 0 ? End : other.End;
        return Comparer.Compare(start, end) <= 0 ? new Interval<T>(start, end) : null;
    }

    /// <summary>True when the value lies between start and end, both included.</summary>
    public bool Contains(T value) => Comparer.Compare(Start, value) <= 0 && Comparer.Compare(value, End) <= 0;
}

public static class Interval
{
    public static Interval<T> Create<T>(T start, T end) => new(start, end);
}
