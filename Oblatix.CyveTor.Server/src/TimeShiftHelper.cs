/*
 * Maps a time of day onto a day that begins at a shifted hour, for use as the start or end of a
 * range.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server;

public static class TimeShiftHelper
{
    public static TimeSpan AsShiftedStartTime(this TimeSpan time, DayStartShift dayStartShift)
    {
        if (time < TimeSpan.Zero || time > TimeSpan.FromHours(24))
        {
            throw new InvalidOperationException("Invalid time: " + time.ToString());
        }

        // With a +2h shift, 01:00 becomes 25:00 and 03:00 stays; with a −2h shift, 23:00 becomes
        // −01:00 and 10:00 stays.
        if (dayStartShift >= DayStartShift.Zero)
        {
            if (time >= dayStartShift)
            {
                return time;
            }

            return time.Add(TimeSpan.FromHours(24));
        }

        if (time >= TimeSpan.FromHours(24).Add(dayStartShift))
        {
            return time.Subtract(TimeSpan.FromHours(24));
        }

        return time;
    }

    public static TimeSpan AsShiftedEndTime(this TimeSpan time, DayStartShift dayStartShift)
    {
        var result = time.AsShiftedStartTime(dayStartShift);
        // An end equal to the shift moves a whole day later, so shift 2h and time 02:00 give
        // 26:00.
        return result == dayStartShift ? result.Add(TimeSpan.FromHours(24)) : result;
    }
}
