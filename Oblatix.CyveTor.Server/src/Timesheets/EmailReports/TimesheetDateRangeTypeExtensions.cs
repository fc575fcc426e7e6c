/*
 * Turns a timesheet date range choice into a concrete interval of dates relative to a given day,
 * and maps it to the coarser range kind used by mailing. Week bounds depend on the first day of
 * the week from the global app settings snapshot. The other ranges use only the supplied day. Both
 * methods switch over the same enum. A new enum member has to be added to both switches, or each
 * method throws for it.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public static class TimesheetDateRangeTypeExtensions
{
    /// <summary>
    /// today is passed in rather than read from a clock, so the result depends only on the
    /// arguments and the snapshot's first day of week.
    /// </summary>
    public static Interval<DateOnly> GetInterval(
        this TimesheetDateRangeType dateRangeType,
        IGlobalAppSettingsSnapshot snapshot,
        DateOnly today)
    {
        // This is read for every range type, though only the two week cases use it.
        var firstDayOfWeek = snapshot.GetGeneralFirstDayOfWeek();

        switch (dateRangeType)
        {
            case TimesheetDateRangeType.Day:
                // Day and Yesterday give one-day intervals whose start and end are the same date.
                return new Interval<DateOnly>(today, today);

            case TimesheetDateRangeType.Yesterday:
                return new Interval<DateOnly>(today.AddDays(-1), today.AddDays(-1));

            case TimesheetDateRangeType.ThisWeek:
                var startOfWeek = today.WeekStart(firstDayOfWeek);
                var endOfWeek = today.WeekEnd(firstDayOfWeek);

                return new Interval<DateOnly>(startOfWeek, endOfWeek);

            case TimesheetDateRangeType.PreviousWeek:
                // The previous period is found by stepping one day back from the current period's
                // start. The same start and end helpers then run on that earlier day. The
                // half-month, month and year cases below use the same pattern, so any change to a
                // helper also changes the previous-period results.
                var dayInPreviousWeek = today.WeekStart(firstDayOfWeek).AddDays(-1);
                var startOfWeek2 = dayInPreviousWeek.WeekStart(firstDayOfWeek);
                var endOfWeek2 = dayInPreviousWeek.WeekEnd(firstDayOfWeek);

                return new Interval<DateOnly>(startOfWeek2, endOfWeek2);

            case TimesheetDateRangeType.ThisHalfMonth:
                var startOfHalfMonth = today.HalfMonthStart();
                var endOfHalfMonth = today.HalfMonthEnd();

                return new Interval<DateOnly>(startOfHalfMonth, endOfHalfMonth);

            case TimesheetDateRangeType.PreviousHalfMonth:
                // Stepping back from the first half-month start lands in the previous month's
                // second half.
                var dayInPreviousHalfMonth = today.HalfMonthStart().AddDays(-1);
                var startOfHalfMonth2 = dayInPreviousHalfMonth.HalfMonthStart();
                var endOfHalfMonth2 = dayInPreviousHalfMonth.HalfMonthEnd();

                return new Interval<DateOnly>(startOfHalfMonth2, endOfHalfMonth2);

            case TimesheetDateRangeType.ThisMonth:
                var startOfMonth = today.MonthStart();
                var endOfMonth = today.MonthEnd();

                return new Interval<DateOnly>(startOfMonth, endOfMonth);

            case TimesheetDateRangeType.PreviousMonth:
                var dayInPreviousMonth = today.MonthStart().AddDays(-1);
                var startOfMonth2 = dayInPreviousMonth.MonthStart();
                var endOfMonth2 = dayInPreviousMonth.MonthEnd();

                return new Interval<DateOnly>(startOfMonth2, endOfMonth2);

            case TimesheetDateRangeType.ThisYear:
                var startOfYear = today.YearStart();
                var endOfYear = today.YearEnd();

                return new Interval<DateOnly>(startOfYear, endOfYear);

            case TimesheetDateRangeType.PreviousYear:
                // Stepping back from the year start lands on the last day of the previous year.
                var dayInPreviousYear = today.YearStart().AddDays(-1);
                var startOfYear2 = dayInPreviousYear.YearStart();
                var endOfYear2 = dayInPreviousYear.YearEnd();

                return new Interval<DateOnly>(startOfYear2, endOfYear2);

            case TimesheetDateRangeType.Past7Days:
                // The interval ends on today itself, and the start is today minus the count. For
                // example, from day 15 this case gives day 8 through day 15.
                var startOfPast7Days = today.AddDays(-7);
                return new Interval<DateOnly>(startOfPast7Days, today);

            case TimesheetDateRangeType.Past14Days:
                var startOfPast14Days = today.AddDays(-14);
                return new Interval<DateOnly>(startOfPast14Days, today);

            case TimesheetDateRangeType.Past28Days:
                var startOfPast28Days = today.AddDays(-28);
                return new Interval<DateOnly>(startOfPast28Days, today);

            case TimesheetDateRangeType.Past60Days:
                var startOfPast60Days = today.AddDays(-60);
                return new Interval<DateOnly>(startOfPast60Days, today);

            default:
                // Values outside the cases above throw ArgumentOutOfRangeException.
                throw new ArgumentOutOfRangeException(nameof(dateRangeType));
        }
    }

    /// <summary>
    /// Several timesheet ranges collapse into one mailing kind. This and previous periods share
    /// Year, Month, Week or Day, and the half-month and past-N-days ranges have no matching kind,
    /// so they become Custom.
    /// </summary>
    public static MailingDateRangeType ToMailingDateRangeType(this TimesheetDateRangeType type)
    {
        return type switch
        {
            TimesheetDateRangeType.ThisYear => MailingDateRangeType.Year,
            TimesheetDateRangeType.PreviousYear => MailingDateRangeType.Year,
            TimesheetDateRangeType.ThisMonth => MailingDateRangeType.Month,
            TimesheetDateRangeType.PreviousMonth => MailingDateRangeType.Month,
            TimesheetDateRangeType.ThisHalfMonth => MailingDateRangeType.Custom,
            TimesheetDateRangeType.PreviousHalfMonth => MailingDateRangeType.Custom,
            TimesheetDateRangeType.ThisWeek => MailingDateRangeType.Week,
            TimesheetDateRangeType.PreviousWeek => MailingDateRangeType.Week,
            TimesheetDateRangeType.Past60Days => MailingDateRangeType.Custom,
            TimesheetDateRangeType.Past28Days => MailingDateRangeType.Custom,
            TimesheetDateRangeType.Past14Days => MailingDateRangeType.Custom,
            TimesheetDateRangeType.Past7Days => MailingDateRangeType.Custom,
            TimesheetDateRangeType.Day => MailingDateRangeType.Day,
            TimesheetDateRangeType.Yesterday => MailingDateRangeType.Day,
            _ => throw new ArgumentException("Mail type not recognized.")
        };
    }
}
