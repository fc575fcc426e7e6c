/*
 * Works out the current and previous date intervals a report covers, from a period kind, a
 * reference date and a weekday used for week bounds. By default Current is the whole period before
 * the one holding the reference date, and Previous is the period before that. Setting
 * forceCurrentPeriod moves both one period forward, so Current contains the reference date itself.
 */
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing;

public class MailPeriod
{
    public Interval<DateOnly> Current { get; private set; }
    public Interval<DateOnly> Previous { get; private set; }
    public MailReportPeriod ReportPeriod { get; private set; }

    public MailPeriod(MailReportPeriod reportPeriod, DateOnly currentDate, DayOfWeek dayOfWeek, bool forceCurrentPeriod)
    {
        ReportPeriod = reportPeriod;
        // For example, with a reference date in March and forceCurrentPeriod false, Monthly gives
        // Current as all of February and Previous as all of January; with it true they are March
        // and February.
        switch (reportPeriod)
        {
            case MailReportPeriod.Annual:
            {
                Current = GetYearRange(currentDate.AddYears(forceCurrentPeriod ? 0 : -1));
                Previous = GetYearRange(currentDate.AddYears(forceCurrentPeriod ? -1 : -2));
                break;
            }
            case MailReportPeriod.Monthly:
                Current = GetMonthRange(currentDate.AddMonths(forceCurrentPeriod ? 0 : -1));
                Previous = GetMonthRange(currentDate.AddMonths(forceCurrentPeriod ? -1 : -2));
                break;

            case MailReportPeriod.Weekly:
                Current = GetWeekRange(currentDate.AddDays(forceCurrentPeriod ? 0 : -7), dayOfWeek);
                Previous = GetWeekRange(currentDate.AddDays(forceCurrentPeriod ? -7 : -14), dayOfWeek);
                break;

            case MailReportPeriod.Daily:
                Current = GetDayRange(currentDate.AddDays(forceCurrentPeriod ? 0 : -1));
                Previous = GetDayRange(currentDate.AddDays(forceCurrentPeriod ? -1 : -2));
                break;

            default:
                // Any value outside the four handled kinds throws, so a MailPeriod never exists
                // with unset intervals.
                throw new ArgumentException("Mail type not recognized.");
        }
    }

    private Interval<DateOnly> GetDayRange(DateOnly current)
    {
        return new Interval<DateOnly>(current, current);
    }

    private Interval<DateOnly> GetWeekRange(DateOnly current, DayOfWeek dayOfWeek)
    {
        // The same dayOfWeek is passed to both WeekStart and WeekEnd so that the two bounds are
        // computed against one week definition.
        return new Interval<DateOnly>(current.WeekStart(dayOfWeek), current.WeekEnd(dayOfWeek));
    }

    private Interval<DateOnly> GetMonthRange(DateOnly current)
    {
        return new Interval<DateOnly>(current.MonthStart(), current.MonthEnd());
    }

    private Interval<DateOnly> GetYearRange(DateOnly current)
    {
        return new Interval<DateOnly>(current.YearStart(), current.YearEnd());
    }
}
