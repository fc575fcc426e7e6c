/*
 * Builds a timesheet report and writes it to a temporary Excel or CSV file, returning the file's
 * full path, or null when the report has no rows. It first loads a translation, which is reused
 * for flattening the tree, for the totals headers and for the column labels. A totals-column
 * generator is made from the week start, total type, rounding flag and date range, and then handed
 * to the report generator to get a tree builder. The flattened rows then go to the file export
 * service together with the export settings.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Timesheets;

[RegisterAsSingleInstance]
public class ExportTimesheetService(
    TranslationCache translationCache,
    TimesheetReportGenerator timesheetReportGenerator,
    TempFileHandler tempFileHandler,
    FileDataExportService fileDataExportService)
{
    private readonly TranslationCache _translationCache = translationCache;
    private readonly TimesheetReportGenerator _timesheetReportGenerator = timesheetReportGenerator;
    private readonly TempFileHandler _tempFileHandler = tempFileHandler;
    private readonly FileDataExportService _fileDataExportService = fileDataExportService;

    public async Task<string?> CreateTempExportFile(
        GenerateTimesheetParameters timesheetParameters,
        ExportType exportType,
        ExportDataSettings exportDataSettings,
        DayOfWeek generalFirstDayOfWeek,
        CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        // A missing rounding setting counts as not including unrounded values, and the same flag
        // is passed to both the totals generator and the row export.
        var includeNotRounded = timesheetParameters.Rounding?.IncludeNotRounded ?? false;

        var totalsColumnGenerator = new TotalsColumnGenerator(
            generalFirstDayOfWeek,
            timesheetParameters.TotalBy,
            includeNotRounded,
            timesheetParameters.From,
            timesheetParameters.To);

        var timeSheetTreeBuilder = await _timesheetReportGenerator.GetTimesheetTreeBuilderAsync(
            timesheetParameters, totalsColumnGenerator, cancellationToken);

        var nodes = timeSheetTreeBuilder.GetTreeList(forPdf: false, prerender: false, translation);

        // Returning here, before the temp directory or file name is touched, means an empty report
        // writes no file.
        if (nodes.Count == 0)
        {
            return null;
        }

        // Empty cells for zero values are requested only when totals are on, that is, when TotalBy
        // is anything but Off.
        var data = TimeSheetToText.GetExportData(
            nodes,
            timeSheetTreeBuilder.GetColumnNames(),
            totalsColumnGenerator.GetTotalsHeaderNames(translation),
            emptyColumnsIfColumnIsZero: timesheetParameters.TotalBy != TotalType.Off,
            timesheetParameters.IncludeFirstLastOccurence,
            timesheetParameters.IncludeNotes,
            includeNotRounded,
            timesheetParameters.DecimalSeparator,
            culture: null,
            format: timesheetParameters.TimeSpanFormat,
            firstOccurrenceText: translation.Translate("timesheet.firstOccurrence"),
            lastOccurrenceText: translation.Translate("timesheet.lastOccurrence"),
            notesText: translation.Translate("notes"),
            totalText: translation.Translate("total"),
            notRoundedText: translation.Translate("timesheet.notRounded"));

        if (timesheetParameters.IncludeNotes)
        {
            // Convert array of notes into one string with '\n' delimiter
            foreach (var entry in data)
            {
                // Only a last cell that holds a string array is changed, so rows whose last cell
                // holds anything else are left as they are; for example, ["a","b"] becomes "a\nb".
                if (entry[^1].GetType() == typeof(string[]))
                {
                    entry[^1] = string.Join('\n', entry[^1] as string[] ?? []);
                }
            }
        }

        _tempFileHandler.EnsureTempDirectoryExists();

        // A fresh GUID per call keeps names unique across calls to this shared instance;
        // ExportType.Excel gets "xlsx" and every other type gets "csv".
        var fileName = _tempFileHandler.GetFullPath(
            $"{Guid.NewGuid()}.{(exportType == ExportType.Excel ? "xlsx" : "csv")}"
        );

        await _fileDataExportService.GetExportFileAsync(
                fileName,
                exportType,
                exportDataSettings,
                data,
                cancellationToken)
            .ConfigureAwait(false);

        // The file is not deleted here, so the caller receives the path and is left to handle the
        // file.
        return fileName;
    }
}
