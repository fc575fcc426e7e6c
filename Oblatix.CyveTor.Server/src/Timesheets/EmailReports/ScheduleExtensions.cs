/*
 * Works out when a scheduled report is next due. The overload that takes the last scheduled time
 * searches from one second after it, then skips forward over occurrences already behind utcNow.
 * The UTC overload converts to the given time zone, asks the local overload for the next
 * occurrence, and converts the result back. The local overload does the calendar arithmetic for
 * each frequency and treats its start time as inclusive.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public static class ScheduleExtensions
{
    public static DateTime GetNextScheduledUtcTime(this Schedule schedule, DateTime? lastScheduledUtcDateTime, DateTime utcNow, TimeZoneInfo timezone)
    {
        if (lastScheduledUtcDateTime is null)
        {
            return schedule.GetNextScheduledUtcTime(utcNow, timezone);
        }

        // Adding one second makes the inclusive search skip the occurrence already scheduled, so
        // it is not returned again.
        var nextScheduledTime = schedule.GetNextScheduledUtcTime(lastScheduledUtcDateTime.Value.AddSeconds(1), timezone);

        // if the schedule was missed, don't send it retroactively, and check next scheduled time instead
        if (nextScheduledTime < utcNow)
        {
            // Example with a daily 09:00 schedule in UTC, last run Monday 09:00, now Thursday
            // 10:00. The first result is Tuesday 09:00, which is earlier than now. The loop steps
            // to Wednesday and then Thursday 09:00, and stops because Friday 09:00 is after now.
            // The method returns Thursday 09:00.
            while (true)
            {
                var checkNextScheduledTime = schedule.GetNextScheduledUtcTime(nextScheduledTime.AddSeconds(1), timezone);

                if (checkNextScheduledTime > utcNow)
                {
                    break;
                }

                nextScheduledTime = checkNextScheduledTime;
            }
        }

        return nextScheduledTime;
    }

    public static DateTime GetNextScheduledUtcTime(this Schedule schedule, DateTime fromUtcDateTimeInclusive, TimeZoneInfo timezone)
    {
        var localDateTime = TimeZoneInfo.ConvertTimeFromUtc(fromUtcDateTimeInclusive, timezone);

        var utcTime = schedule.GetNextScheduledLocalTime(localDateTime);

        // The computed value is a local wall-clock time in the given zone. ConvertTimeToUtc throws
        // if that time falls in a daylight-saving gap.
        return TimeZoneInfo.ConvertTimeToUtc(utcTime, timezone);
    }

    public static DateTime GetNextScheduledLocalTime(this Schedule schedule, DateTime fromLocalTimeInclusive)
    {
        DateTime currentSchedule;
        switch (schedule.Frequency)
        {
            case ScheduleFrequency.Daily:
                // The candidate is the start date at the configured time. If that time is already
                // past, the same time on the next day is used.
                currentSchedule = new DateOnly(fromLocalTimeInclusive.Year, fromLocalTimeInclusive.Month, fromLocalTimeInclusive.Day).ToDateTime(schedule.TimeOfDay);

                return currentSchedule >= fromLocalTimeInclusive ? currentSchedule : currentSchedule.AddDays(1);
            case ScheduleFrequency.Weekly:
                if (schedule.DaysOfWeek is null) throw new ArgumentNullException(nameof(schedule.DaysOfWeek));
                if (!schedule.DaysOfWeek.Any()) throw new ArgumentException("No day of week set", nameof(schedule.DaysOfWeek));

                currentSchedule = new DateOnly(fromLocalTimeInclusive.Year, fromLocalTimeInclusive.Month, fromLocalTimeInclusive.Day).ToDateTime(schedule.TimeOfDay);
                // The loop moves one day at a time until the candidate is not earlier than the
                // start and falls on a selected weekday. Because the set is non-empty, at most
                // seven steps are needed.
                while (currentSchedule < fromLocalTimeInclusive || !schedule.DaysOfWeek.Contains(currentSchedule.DayOfWeek))
                {
                    currentSchedule = currentSchedule.AddDays(1);
                }

                return currentSchedule;
            case ScheduleFrequency.Monthly:
                if (schedule.Day is null) throw new ArgumentNullException(nameof(schedule.Day));

                // The day is clamped to the month's length, so Day 31 in April gives the 30th.
                var day = Math.Min(DateTime.DaysInMonth(fromLocalTimeInclusive.Year, fromLocalTimeInclusive.Month), schedule.Day.Value);
                currentSchedule = new DateOnly(fromLocalTimeInclusive.Year, fromLocalTimeInclusive.Month, day).ToDateTime(schedule.TimeOfDay);

                if (currentSchedule >= fromLocalTimeInclusive) return currentSchedule;

                // The search starts from the 1st so that AddMonths cannot shift the day. The day
                // is then clamped again for the next month, so Day 31 in February 2024 gives the
                // 29th.
                var nextMonth = new DateOnly(fromLocalTimeInclusive.Year, fromLocalTimeInclusive.Month, 1).AddMonths(1);
                day = Math.Min(DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month), schedule.Day.Value);

                return new DateOnly(nextMonth.Year, nextMonth.Month, day).ToDateTime(schedule.TimeOfDay);
            case ScheduleFrequency.Yearly:
                if (schedule.Day is null) throw new ArgumentNullException(nameof(schedule.Day));
                if (schedule.Month is null) throw new ArgumentNullException(nameof(schedule.Month));

                // DaysInMonth throws ArgumentOutOfRangeException when Month is outside 1 to 12.
                // The day is clamped in the same way as for monthly schedules.
                var dayOfYear = Math.Min(DateTime.DaysInMonth(fromLocalTimeInclusive.Year, schedule.Month.Value), schedule.Day.Value);
                currentSchedule = new DateOnly(fromLocalTimeInclusive.Year, schedule.Month.Value, dayOfYear).ToDateTime(schedule.TimeOfDay);

                // If this year's date has already passed, AddYears moves the clamped date forward
                // one year.
                return currentSchedule >= fromLocalTimeInclusive ? currentSchedule : currentSchedule.AddYears(1);
            default:
                throw new ArgumentOutOfRangeException(nameof(schedule.Frequency));
        }
    }
}
