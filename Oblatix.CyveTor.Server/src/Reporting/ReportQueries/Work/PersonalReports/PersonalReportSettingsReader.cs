/*
 * Builds a user's personal report settings from one global settings snapshot plus the first/last
 * active time report. Taking a single snapshot keeps every value read from the same settings
 * state. The expected work time comes from the user's custom work-time entry when one exists,
 * otherwise from the global defaults.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.FirstLastActiveTime;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public class PersonalReportSettingsReader
{
	private readonly GlobalAppSettings            _globalAppSettings;
	private readonly FirstLastActiveTimeReport    _firstLastActiveTimeReport;

	public PersonalReportSettingsReader(
		GlobalAppSettings globalAppSettings,
		FirstLastActiveTimeReport firstLastActiveTimeReport)
	{
		_globalAppSettings = globalAppSettings;
		_firstLastActiveTimeReport = firstLastActiveTimeReport;
	}

	/// <summary>
	/// Awaits only the active-time report; every other value comes synchronously from the snapshot.
	/// </summary>
	public async Task<PersonalReportSettings> GetAsync(int userId, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task(nameof(PersonalReportSettingsReader) + "." + nameof(GetAsync));

		var snapshot = _globalAppSettings.GetSnapshot();

		var workSettings       = snapshot.GetWorkTimeExpectedWorkHours();
		var dayStartShift      = snapshot.GetDayStartShift();
		var workTimeSpecifics  = snapshot.GetWorkTimeCustomWorkTime();
		// More than one custom entry for the same user makes SingleOrDefault throw; no entry gives
		// null.
		var employeeSpecifics  = workTimeSpecifics.SingleOrDefault(x => x.OwnerId == userId);
		// A user's own setting wins only when their entry has expected work hours; otherwise the
		// global flag applies.
		var enabled            = employeeSpecifics?.ExpectedWorkHours?.Enabled ?? workSettings.Enabled;
		// Hours are fractional, so 7.5 becomes 7h30m; a disabled setting yields null.
		var expectedWorkTime   = enabled
			? (TimeSpanSeconds)TimeSpan.FromHours(employeeSpecifics?.ExpectedWorkHours?.Hours ?? workSettings.Hours)
			: (TimeSpanSeconds?)null;
		// This report is called without the user id.
		var period             = await _firstLastActiveTimeReport
			.GetAsync(cancellationToken)
			.ConfigureAwait(false);
		// Null when no activity was recorded; otherwise the first activity's date after applying
		// the day-start shift.
		var firstActiveDate    = period.FirstActiveTime.HasValue
			? ((DateTimeSeconds)period.FirstActiveTime.Value).ShiftedStartDate(dayStartShift)
			: (DateOnly?)null;

		var firstDayOfWeek     = snapshot.GetGeneralFirstDayOfWeek();
		var timeSpanFormat     = snapshot.GetDisplayStatisticsTimeSpanFormat();
		var decimalSeparator   = snapshot.GetDisplayDecimalSeparator();
		var displayHourFormat  = snapshot.GetDisplayHourFormat();

		return new PersonalReportSettings(expectedWorkTime, firstActiveDate, dayStartShift, firstDayOfWeek, timeSpanFormat, decimalSeparator, displayHourFormat);
	}
}
