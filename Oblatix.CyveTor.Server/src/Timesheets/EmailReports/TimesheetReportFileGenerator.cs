/*
 * Builds a temporary export file for one emailed timesheet report. The report's own options are
 * combined with the interval bounds and with the day-start shift, first day of week, decimal
 * separator and time-span format, all from a single settings snapshot. The export service then
 * writes the file and returns its path, which may be null.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public class TimesheetReportFileGenerator
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ExportTimesheetService _exportTimesheetService;

	public TimesheetReportFileGenerator(GlobalAppSettings globalAppSettings,
		ExportTimesheetService exportTimesheetService)
	{
		_globalAppSettings = globalAppSettings;
		_exportTimesheetService = exportTimesheetService;
	}

	public async Task<string?> CreateTempReportFile(TimesheetParameters timesheet, Interval<DateOnly> interval,
		ExportType exportType, CancellationToken cancellationToken)
	{
		var snapshot = _globalAppSettings.GetSnapshot();

		var timesheetParameters = new GenerateTimesheetParameters(
			timesheet.DataSources,
			timesheet.GroupBy,
			timesheet.TotalBy,
			timesheet.IncludeFirstLastOccurence,
			timesheet.IncludeNotes,
			timesheet.Rounding,
			timesheet.Filter,
			timesheet.OnlyBillable,
			interval.Start,
			interval.End,
			snapshot.GetDayStartShift(),
			snapshot.GetGeneralFirstDayOfWeek(),
			snapshot.GetDisplayDecimalSeparator(),
			snapshot.GetDisplayStatisticsTimeSpanFormat());

		// The caller owns the returned file and must delete it; the email sender does this in a
		// finally block.
		var fileName = await _exportTimesheetService.CreateTempExportFile(
				timesheetParameters,
				exportType,
				ExportDataSettings.Default,
				snapshot.GetGeneralFirstDayOfWeek(),
				cancellationToken)
			.ConfigureAwait(false);

		return fileName;
	}
}
