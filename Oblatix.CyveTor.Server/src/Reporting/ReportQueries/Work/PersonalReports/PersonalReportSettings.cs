/*
 * Immutable bundle of one user's report inputs: expected work time, first active date, day-start
 * shift, week start and display formatting.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportSettings(
	TimeSpanSeconds? ExpectedWorkTime,
	DateOnly? FirstActiveDate,
	DayStartShift DayStartShift,
	DayOfWeek FirstDayOfWeek,
	TimeSpanFormat TimeSpanFormat,
	string DecimalSeparator,
	DisplayHourFormat DisplayHourFormat
);
