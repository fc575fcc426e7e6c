/*
 * Classifies calendar days as work days, work-free days or weekend days from two configured date
 * sets, and computes time-of-day durations. Dates in AdditionalWorkDays override both the weekend
 * and the work-free list. Each range method returns an empty array when fromDate is after toDate.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class RangeService
{
    public IReadOnlySet<DateOnly> WorkFreeDays { get; }
    public IReadOnlySet<DateOnly> AdditionalWorkDays { get; }

    private const int SecondsPerDay = 24 * 60 * 60;

    public RangeService(HashSet<DateOnly> workFreeDates, HashSet<DateOnly> additionalWorkDays)
    {
        WorkFreeDays = workFreeDates;
        AdditionalWorkDays = additionalWorkDays;
    }

    public static int? GetDuration(TimeSpan? startTime, TimeSpan? endTime)
    {
        if (startTime != null && endTime != null)
        {
            return GetDuration(Convert.ToInt32(startTime.Value.TotalSeconds), Convert.ToInt32(endTime.Value.TotalSeconds));
        }
        return null;
    }

    /// <summary>
    /// Result is in seconds. Equal times mean a full day, and a start after the end wraps past
    /// midnight: 79200 (22:00) to 7200 (02:00) gives 86400 - 79200 + 7200 = 14400. Either value
    /// null gives null.
    /// </summary>
    public static int? GetDuration(int? startTime, int? endTime)
    {
        return startTime != null && endTime != null
                   ? endTime == startTime
                         ? SecondsPerDay
                         : (startTime > endTime ? (SecondsPerDay - startTime) + endTime : endTime - startTime)
                   : null;
    }

    public DateOnly[] GetAllDays(DateOnly fromDate, DateOnly toDate)
    {
        if (fromDate > toDate)
        {
            return Array.Empty<DateOnly>();
        }
        return fromDate.Through(toDate).ToArray();
    }

    public DateOnly[] GetWorkDays(DateOnly fromDate, DateOnly toDate)
    {
        if (fromDate > toDate)
        {
            return Array.Empty<DateOnly>();
        }
        return fromDate.Through(toDate).Where(IsWorkDay).ToArray();
    }

    public DateOnly[] GetWorkFreeDays(DateOnly fromDate, DateOnly toDate, bool includeWeekend = false)
    {
        if (fromDate > toDate)
        {
            return Array.Empty<DateOnly>();
        }
        return fromDate.Through(toDate).Where(d => IsWorkFreeDay(d, includeWeekend)).Select(d => d).ToArray();
    }

    public DateOnly[] GetWeekendDays(DateOnly fromDate, DateOnly toDate)
    {
        if (fromDate > toDate)
        {
            return Array.Empty<DateOnly>();
        }

        // Weekend days declared as additional work days are left out.
        return fromDate.Through(toDate).Where(d => d.IsWeekend() && !IsWorkDay(d)).ToArray();
    }

    public bool IsWorkFreeDay(DateOnly d, bool includeWeekend = false)
    {
        if (AdditionalWorkDays.Contains(d))
        {
            return false;
        }

        // Work-free dates on a weekend count only when includeWeekend is set; otherwise only
        // weekday entries count.
        return (includeWeekend || d.IsWeekDay()) && WorkFreeDays.Contains(d);
    }

    public bool IsWorkDay(DateTime d)
    {
        return IsWorkDay(d.ToDateOnly());
    }

    public bool IsWorkDay(DateOnly d)
    {
        // && binds tighter than ||. An additional work day always counts; any other day must be a
        // weekday not listed as work-free.
        return AdditionalWorkDays.Contains(d) || d.IsWeekDay() && !WorkFreeDays.Contains(d);
    }
}
