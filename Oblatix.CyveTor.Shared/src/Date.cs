using System.Globalization;

namespace Oblatix.CyveTor.Shared;

/// <summary>A calendar day, kept as midnight of that day (Kind unspecified).</summary>
public readonly struct Date : IEquatable<Date>, IComparable<Date>
{
    private readonly DateTime _start;

    public Date(int year, int month, int day)
    {
        _start = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
    }

    public Date(DateTime value)
    {
        _start = DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified);
    }

    public Date(DateOnly value)
    {
        _start = value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
    }

    public int Year => _start.Year;
    public int Month => _start.Month;
    public int Day => _start.Day;
    public DayOfWeek DayOfWeek => _start.DayOfWeek;

    /// <summary>Midnight at the start of the day.</summary>
    public DateTime StartDateTime() => _start;

    /// <summary>Midnight at the end of the day (the start of the next day).</summary>
    public DateTime EndDateTime() => _start.AddDays(1);

    public DateOnly ToDateOnly() => DateOnly.FromDateTime(_start);
    public Date AddDays(int days) => new(_start.AddDays(days));

    public static implicit operator DateOnly(Date date) => date.ToDateOnly();
    public static implicit operator Date(DateOnly date) => new(date);
    public static explicit operator DateTime(Date date) => date._start;
    public static explicit operator Date(DateTime value) => new(value);

    public static bool operator ==(Date a, Date b) => a._start == b._start;
    public static bool operator !=(Date a, Date b) => a._start != b._start;
    public static bool operator <(Date a, Date b) => a._start < b._start;
    public static bool operator >(Date a, Date b) => a._start > b._start;
    public static bool operator <=(Date a, Date b) => a._start <= b._start;
    public static bool operator >=(Date a, Date b) => a._start >= b._start;

    public bool Equals(Date other) => _start == other._start;
    public override bool Equals(object? obj) => obj is Date other && Equals(other);
    public override int GetHashCode() => _start.GetHashCode();
    public int CompareTo(Date other) => _start.CompareTo(other._start);
    public override string ToString() => _start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
