/*
 * Handles an admin-only request to export a timesheet report as a downloadable file. The handler
 * turns the request's numeric codes and comma-separated grouping into typed options and combines
 * them with global app settings. It then asks the export service to write a temporary file and
 * returns that file as a stream that removes it once closed.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

[UiRequest(UiRequestAccess.Admin)]
public record ExportTimesheetRequest(
	int? TeamId,
	string[] UserIds,
	string GroupBy,
	int TotalBy,
	bool IncludeNotes,
	bool IncludeFirstLastOccurrence,
	bool EnableRounding,
	bool NeverRoundToZero,
	long RoundAccuracyInSeconds,
	int RoundType,
	bool IncludeNotRounded,
	string? Filter,
	bool OnlyBillable,
	int ExportType,
	DateOnly From,
	DateOnly To
) : IRequest<FileStreamResult>;

public class ExportTimesheetRequestHandler(
	GlobalAppSettings globalAppSettings,
	IUserAccessor userAccessor,
	TranslationCache translationCache,
	ExportTimesheetService exportTimesheetService
) : IRequestHandler<ExportTimesheetRequest, FileStreamResult>
{
	public async Task<FileStreamResult> Handle(ExportTimesheetRequest request, CancellationToken cancellationToken)
	{
		// Takes one snapshot so that every setting passed below comes from the same read.
		var settingsSnapshot = globalAppSettings.GetSnapshot();
		var totalByColumn = (TotalType)request.TotalBy;
		var roundingType = (RoundingOption)request.RoundType;
		// GroupBy holds comma-separated enum names, trimmed and parsed case-insensitively, so
		// "user, project" gives two columns; an unknown name makes Enum.Parse throw and the
		// request fails.
		var groupByIds = request.GroupBy.Split(',', StringSplitOptions.TrimEntries).Select(e => Enum.Parse<ColumnType>(e, true)).ToArray();
		var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
		var groupByColumns = ColumnOptions.GetColumns(translation, groupByIds);
		var userIds = request.UserIds;
		var teamId = request.TeamId;
		var dataSources = TimesheetDataSourceExtensions.CreateDataSources(teamId, userIds, userAccessor);
		// Rounding is built only when EnableRounding is set; otherwise null is passed and the
		// accuracy, type and zero/unrounded flags are ignored.
		var parameters = new GenerateTimesheetParameters(
			dataSources,
			groupByColumns,
			totalByColumn,
			request.IncludeFirstLastOccurrence,
			request.IncludeNotes,
			request.EnableRounding ? new TimesheetRounding(new TimeSpanSeconds(request.RoundAccuracyInSeconds), roundingType, request.NeverRoundToZero, request.IncludeNotRounded) : null,
			request.Filter,
			request.OnlyBillable,
			request.From,
			request.To,
			settingsSnapshot.GetDayStartShift(),
			settingsSnapshot.GetGeneralFirstDayOfWeek(),
			settingsSnapshot.GetDisplayDecimalSeparator(),
			settingsSnapshot.GetDisplayStatisticsTimeSpanFormat()
		);
		var fileName = await exportTimesheetService.CreateTempExportFile(parameters, (ExportType)request.ExportType, settingsSnapshot.GetExportSettings(), settingsSnapshot.GetGeneralFirstDayOfWeek(), cancellationToken).ConfigureAwait(false);
		// A null file name becomes an exception instead of an empty response.
		if (fileName == null)
		{
			throw new ArgumentNullException(nameof(fileName), "Timesheet temp file creation failed");
		}

		// FileStreamResult takes ownership and disposes the stream after writing the response;
		// buffer size 0 turns off FileStream's own buffering.
		var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Delete, 0, FileOptions.DeleteOnClose);
		// delete file after stream is closed
		return new FileStreamResult(stream, "application/octet-stream");
	}
}
