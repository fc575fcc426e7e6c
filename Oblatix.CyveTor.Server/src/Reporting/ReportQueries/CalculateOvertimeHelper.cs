namespace Oblatix.CyveTor.Server.Reporting.ReportQueries;

public static class CalculateOvertimeHelper
{
    /// <summary>
    /// Example with today 10 May: range 10–12 May gives (10 May, true), range 8–12 May gives (9
    /// May, false), and range 1–5 May gives (5 May, false).
    /// </summary>
    public static (DateOnly AdjustedTo, bool TodayCaptured) CalculateToDateRangeForOvertime(DateOnly from, DateOnly initialTo, DateOnly today)
    {
        DateOnly adjustedTo; // The constructed end date of the range
        bool todayCaptured = false;

        // When from comes after today, adjustedTo is initialTo, which can make the range empty.
        if (from <= today && today <= initialTo)
        {
            // If the range includes today
            if (from == today)
            {
                // If the start date is today, return a range covering just today
                todayCaptured = true;
                adjustedTo = today;
            }
            else
            {
                // If the range includes today but the start date is not today, end the range yesterday => cannot calculate overtime for today yet
                adjustedTo = today.AddDays(-1);
            }
        }
        else
        {
            // Otherwise, return the original range, not including today
            adjustedTo = initialTo;
        }

        return (adjustedTo, todayCaptured);
    }
}
