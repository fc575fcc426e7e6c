using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

/// <summary>
/// Days and CarryOverDays are disjoint: a workday counted against carry-over is never also counted
/// in Days.
/// </summary>
public record AnnualLeaveTaken(decimal Days, decimal CarryOverDays)
{
    /// <summary>
    /// Calculates number of days taken on leave for a given year.
    /// If a date interval extends over given year, only the dates in the given year are considered.
    /// Only workdays are calculated.
    /// </summary>
    public static AnnualLeaveTaken Create(int year, decimal? carryOverLeaveDays, DateOnly? carryOverLeaveExpirationDate,
        IEnumerable<UserLeaveInterval> leavesTaken, IReadOnlySet<DateOnly> workFreeDays, IReadOnlySet<DateOnly> additionalWorkDays)
    {
        // The expiration date must fall in the requested year, because the carry-over window runs
        // from January 1 to that date.
        if (carryOverLeaveExpirationDate.HasValue)
            if (carryOverLeaveExpirationDate.Value.Year != year)
                throw new ArgumentException($"Invalid carry over leave expiration date '{carryOverLeaveExpirationDate}' for year {year}");
        
        // Leaves that cross the year boundary are clipped to this interval, so each year counts
        // only its own days.
        var yearInterval = Interval.Create(new DateOnly(year, 1, 1), new DateOnly(year, 12, 31));

        // generate carry over date interval where user can consume from the carry over leave
        var carryOverInterval = carryOverLeaveDays is null || carryOverLeaveExpirationDate is null
            ? null
            : Interval.Create(new DateOnly(year, 1, 1), carryOverLeaveExpirationDate.Value);
        
        // accumulate number of days taken in these variables
        var totalLeaveDaysTaken = 0m;
        var totalCarryOverDaysTaken = 0m;
        
        // select only valid leaves
        var validLeaves = leavesTaken.Where(l => Interval.Create(l.From, l.To).Overlaps(yearInterval));
        
        // Carry-over is spent in the order leaves are enumerated, so the caller's ordering decides
        // which leave draws from it first.
        foreach (var leave in validLeaves)
        {
            // intersect the valid leave interval with the year scope
            var validLeaveInterval = Interval.Create(leave.From, leave.To).Intersect(yearInterval);
            // Overlap was already checked, so this guards only against a null intersection result.
            if (validLeaveInterval is null)
                continue;
            
            // PART 1 - Calculate carry over days
            
            var dayFraction = leave.DayFractionType.ToDayFractionValue();
            var carryOverLeaveInterval = carryOverInterval is null ? null : validLeaveInterval.Intersect(carryOverInterval);
            // count number of workdays to take from carry over leave
            var carryOverLeaveDaysTaken = carryOverLeaveInterval is null || totalCarryOverDaysTaken == carryOverLeaveDays
                ? decimal.Zero
                : Math.Min(carryOverLeaveDays!.Value - totalCarryOverDaysTaken, Convert.ToDecimal(
                    carryOverLeaveInterval.WorkDays(workFreeDays, additionalWorkDays)) * dayFraction);
            
            // PART 2 - Calculate regular leave days (exclude previously calculated carry over days)
            
            var leaveDaysTaken = (decimal)validLeaveInterval.WorkDays(workFreeDays, additionalWorkDays) * dayFraction
                                 - carryOverLeaveDaysTaken;

            // update accumulated number of days taken
            totalLeaveDaysTaken += leaveDaysTaken;
            // Both values are already weighted by the day fraction, so the cap is checked
            // against the same weighted days that are accumulated.
            totalCarryOverDaysTaken += carryOverLeaveDaysTaken;
        }
        
        return new AnnualLeaveTaken(totalLeaveDaysTaken, totalCarryOverDaysTaken);
    }
}
