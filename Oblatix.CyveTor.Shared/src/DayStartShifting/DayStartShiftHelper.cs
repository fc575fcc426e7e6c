namespace Oblatix.CyveTor.Shared.DayStartShifting;

public static class DayStartShiftHelper
{
    /// <summary>
    /// Splits the span from <paramref name="start"/> to <paramref name="end"/> at the starts of the
    /// shifted days (midnight plus <paramref name="dayStartShift"/>, in the offset of the start),
    /// and gives each piece with the date of its shifted day. <paramref name="create"/> makes the
    /// value of a piece; pieces for which it returns null are left out.
    /// </summary>
    public static IEnumerable<(DateOnly, T)> GetIntervalsByDate<T>(
        DateTimeOffset start,
        DateTimeOffset end,
        TimeSpan dayStartShift,
        Func<DateTimeOffset, DateTimeOffset, T?> create)
        where T : class
    {
        if (end <= start)
        {
            yield break;
        }

        var date = DateOnly.FromDateTime(start.DateTime.Subtract(dayStartShift));
        var pieceStart = start;
        while (pieceStart < end)
        {
            var dayEnd = new DateTimeOffset(date.AddDays(1).ToDateTime(TimeOnly.MinValue).Add(dayStartShift), start.Offset);
            var pieceEnd = dayEnd < end ? dayEnd : end;
            var value = create(pieceStart, pieceEnd);
            if (value is not null)
            {
                yield return (date, value);
            }

            pieceStart = pieceEnd;
            date = date.AddDays(1);
        }
    }
}
