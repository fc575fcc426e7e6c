/*
 * Builds a timesheet export file in the temp directory and returns its full path, or null when the
 * report has no rows. It loads one translation, then creates a totals-column generator that the
 * report generator uses to build the tree and that later supplies the matching totals headers. The
 * tree is flattened into rows and converted to export data with translated labels. Note arrays are
 * collapsed into single cells before FileDataExportService writes the file.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Timesheets;

public class ExportTimesheetService
{
    private readonly TranslationCache _translationCache;
    private readonly TimesheetReportGenerator _timesheetReportGenerator;
    private readonly TempFileHandler _tempFileHandler;
    private readonly FileDataExportService _fileDataExportService;

    public ExportTimesheetService(
        TranslationCache translationCache,
        TimesheetReportGenerator timesheetReportGenerator,
        TempFileHandler tempFileHandler,
        FileDataExportService fileDataExportService)
    {
        _translationCache = translationCache;
        _timesheetReportGenerator = timesheetReportGenerator;
        _tempFileHandler = tempFileHandler;
        _fileDataExportService = fileDataExportService;
    }

    public async Task<string> CreateTempExportFile(
        GenerateTimesheetParameters timesheetParameters,
        ExportType exportType,
        ExportDataSettings exportDataSettings,
        DayOfWeek generalFirstDayOfWeek,
        CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        // A null Rounding counts as false, so no not-rounded columns are produced.
        var includeNotRounded = timesheetParameters.Rounding?.IncludeNotRounded ?? false;
        // This one generator instance is shared by tree building and header naming, so the totals
        // columns and their headers line up.
        var totalsColumnGenerator = new TotalsColumnGenerator(
            generalFirstDayOfWeek, 
            timesheetParameters.TotalBy, 
            includeNotRounded, 
            timesheetParameters.From,
            timesheetParameters.To);

        var timeSheetTreeBuilder = await _timesheetReportGenerator
            .GetTimesheetTreeBuilderAsync(timesheetParameters, totalsColumnGenerator, cancellationToken);

        // The translation is applied while flattening, so the labels in the rows match the
        // translated headers.
        var tree = timeSheetTreeBuilder.GetTreeList(false, false, translation);
        // With no rows, no file is created and callers receive null rather than a path.
        if (tree.Count == 0)
        {
            return null;
        }

        // Totals are switched on by any non-default TotalBy value; dateTimeFormat is passed as
        // null here.
        var dataExport = TimeSheetToText.GetExportData(
            tree,
            timeSheetTreeBuilder.GetColumnNames(),
            totalsColumnGenerator.GetTotalsHeaderNames(translation),
            timesheetParameters.TotalBy != default,
            timesheetParameters.IncludeFirstLastOccurence,
            timesheetParameters.IncludeNotes,
            includeNotRounded,
            timesheetParameters.DecimalSeparator,
            dateTimeFormat: null,
            timesheetParameters.TimeSpanFormat,
            translation.Translate("timesheet.firstOccurrence"),
            translation.Translate("timesheet.lastOccurrence"),
            translation.Translate("notes"),
            translation.Translate("total"),
            translation.Translate("timesheet.notRounded"));

        if (timesheetParameters.IncludeNotes)
        {
            foreach (var data in dataExport)
            {
                // Only a cell whose exact runtime type is string[] is changed, and only in the
                // last column, where the notes cell sits when notes are included. For example,
                // ["a","b"] becomes "a\nb".
                if (data[^1].GetType() == typeof(string[]))
                    data[^1] = string.Join('\n', data[^1] as string[] ?? []);
            }
        }

        // The directory must exist before the path is handed to the export service to write into.
        _tempFileHandler.EnsureTempDirectoryExists();
        // A new GUID per call keeps concurrent exports from sharing a name; Excel gets .xlsx and
        // every other export type gets .csv.
        var fileName = _tempFileHandler.GetFullPath($"{Guid.NewGuid()}.{(exportType == ExportType.Excel ? "xlsx" : "csv")}");
        await _fileDataExportService
            .GetExportFileAsync(fileName, exportType, exportDataSettings, dataExport, cancellationToken)
            .ConfigureAwait(false);

        return fileName;
    }
}
