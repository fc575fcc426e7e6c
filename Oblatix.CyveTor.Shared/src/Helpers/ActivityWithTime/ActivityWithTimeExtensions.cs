using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Helpers.ActivityWithTime;

public static class ActivityWithTimeExtensions
{
    /// <summary>
    /// Leaves out overnight inactivity: an inactive activity that runs over the start of a shifted
    /// day (midnight plus the shift). An active activity that runs over a day start is split there
    /// into one piece per day (copies with their times set), so that each piece belongs to one
    /// day; the pieces follow <paramref name="order"/>, the order the activities come in.
    /// </summary>
    public static IEnumerable<T> FilterOvernight<T>(this IEnumerable<T> activities, ActivityWithTimeOrder order, DayStartShift dayStartShift)
        where T : IActivityWithTime<T>
    {
        foreach (var activity in activities)
        {
            var startDate = activity.StartTime.ShiftedStartDate(dayStartShift);
            var endDate = activity.EndTime.ShiftedEndDate(dayStartShift);
            if (endDate <= startDate)
            {
                yield return activity;
                continue;
            }

            if (!activity.IsActive)
            {
                continue;
            }

            var pieces = new List<T>();
            var pieceStart = activity.StartTime;
            for (var date = startDate; date <= endDate; date = date.AddDays(1))
            {
                var dayEnd = new DateTimeOffset(date.AddDays(1).ToDateTime(TimeOnly.MinValue).AddHours(dayStartShift.Hours), activity.StartTime.Offset);
                var pieceEnd = dayEnd < activity.EndTime ? dayEnd : activity.EndTime;
                if (pieceEnd > pieceStart)
                {
                    var piece = activity.Clone();
                    piece.StartTime = pieceStart;
                    piece.EndTime = pieceEnd;
                    pieces.Add(piece);
                }

                pieceStart = pieceEnd;
            }

            if (order == ActivityWithTimeOrder.Descending)
            {
                pieces.Reverse();
            }

            foreach (var piece in pieces)
            {
                yield return piece;
            }
        }
    }
}
