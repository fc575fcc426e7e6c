/*
 * How often a timesheet email report is scheduled: daily, weekly, monthly or yearly.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public enum ScheduleFrequency
{
	Daily,
	Weekly,
	Monthly,
	Yearly,
}
