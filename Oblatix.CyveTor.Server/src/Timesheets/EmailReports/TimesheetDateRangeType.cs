/*
 * Fourteen date ranges a timesheet email report can cover: a single day, yesterday, current and
 * previous periods, and windows of the past 7 to 60 days.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public enum TimesheetDateRangeType
{
	Day,
	Yesterday,
	ThisWeek,
	ThisHalfMonth,
	ThisMonth,
	ThisYear,
	PreviousWeek,
	PreviousHalfMonth,
	PreviousMonth,
	PreviousYear,
	Past7Days,
	Past14Days,
	Past28Days,
	Past60Days,
}
