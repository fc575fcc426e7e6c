namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// The hours of the day from <see cref="From"/> up to (not including) <see cref="To"/>, running
/// over midnight when To is not after From (22 to 2 is 22:00 to 02:00). From equal to To is the
/// whole day.
/// </summary>
public class TimeOnlyHoursInterval
{
    public TimeOnlyHoursInterval(TimeOnlyHours from, TimeOnlyHours to)
    {
        From = from;
        To = to;
    }

    public TimeOnlyHours From { get; }
    public TimeOnlyHours To { get; }

    public int LengthInHours => From == To ? 24 : ((To.Hour - From.Hour) % 24 + 24) % 24;
    public long LengthInSeconds => LengthInHours * 3600L;

    /// <summary>True when the hour starting at <paramref name="hour"/> is one of these hours.</summary>
    public bool ContainsStartHour(TimeOnlyHours hour) => ((hour.Hour - From.Hour) % 24 + 24) % 24 < LengthInHours;

    /// <summary>True when the hour that contains <paramref name="time"/> is one of these hours.</summary>
    public bool ContainsStartHour(TimeOnlySeconds time) => ContainsStartHour(new TimeOnlyHours(time.Hour));

    public override string ToString() => $"{From}-{To}";
}
