/*
 * Turns Jira sync report items into an Excel file in the temp directory and returns its full path,
 * or null when there is nothing to report. CreateTempReportFile first builds all rows in memory, a
 * translated header row followed by one row per item. It then opens an exporter on a fresh file
 * name, writes every row and closes it. The file is left in place, and the caller owns and deletes
 * it.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Server;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

public class JiraReportFileGenerator
{
    private readonly TempFileHandler _tempFileHandler;
    private readonly FileDataExportService _fileDataExportService;
    /// <summary>
    /// The snapshot is read on each call, so the current export settings apply to every new report.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;

    public JiraReportFileGenerator(
        TempFileHandler tempFileHandler,
        FileDataExportService fileDataExportService,
        GlobalAppSettings globalAppSettings
    )
    {
        _tempFileHandler = tempFileHandler;
        _fileDataExportService = fileDataExportService;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<string?> CreateTempReportFile(
        JiraSyncReportItem[] syncReports,
        Translation translation,
        CancellationToken cancellationToken
    )
    {
        // No items means no file, so the mail is sent without an attachment.
        if (syncReports.IsNullOrEmpty())
        {
            return null;
        }

        var reportRows = GenerateReportRows(syncReports, translation);
        // The directory has to exist before the exporter opens a file inside it.
        _tempFileHandler.EnsureTempDirectoryExists();
        // A new GUID per call keeps repeated or overlapping reports from writing to the same path.
        var fileName = _tempFileHandler.GetFullPath($"{Guid.NewGuid()}.xlsx");

        using var exporter = await _fileDataExportService.OpenAsync(
            fileName,
            ExportType.Excel,
            _globalAppSettings.GetSnapshot().GetExportSettings(),
            cancellationToken
        );
        await exporter.WriteAllLinesAsync(reportRows, false, cancellationToken);
        // Closing here, before the path is returned, completes the written content before the
        // caller attaches the file; the using then only disposes the exporter.
        await exporter.CloseAsync(cancellationToken);
        return fileName;
    }

    private object[][] GenerateReportRows(
        JiraSyncReportItem[] syncReports,
        Translation translation
    )
    {
        var reportRows = new List<object[]>();
        // The header holds seven labels, matching the seven cells each item row gets below, in the
        // same order.
        reportRows.Add(
            new string[]
            {
                translation?.Mapper.GetValueOrDefault("jira.syncUtcTime") ?? "Sync Utc time",
                translation?.Mapper.GetValueOrDefault("jira.cyveTorUser") ?? "CyveTor user",
                translation?.Mapper.GetValueOrDefault("jira.tagDate") ?? "Tag date",
                translation?.Mapper.GetValueOrDefault("jira.issueKey") ?? "Issue Key",
                translation?.Mapper.GetValueOrDefault("jira.oldDuration")
                    ?? "Old duration (in minutes)",
                translation?.Mapper.GetValueOrDefault("jira.newDuration")
                    ?? "New duration (in minutes)",
                translation?.Mapper.GetValueOrDefault("jira.error") ?? "Error",
            }
        );

        reportRows.AddRange(
            syncReports
                .Select(syncItem =>
                {
                    // The first three cells keep their own types (DateTime, string, DateOnly),
                    // while the remaining four are turned into strings.
                    var row = new List<object>
                    {
                        syncItem.SyncUtcTime,
                        syncItem.CyveTorUser.Username,
                        syncItem.Date,
                    };

                    // Missing values become empty strings rather than null cells, e.g. an item
                    // without an issue key shows an empty Issue Key cell.
                    row.Add(syncItem.IssueKey ?? "");
                    row.Add(syncItem.OldDuration?.ToString() ?? "");
                    row.Add(syncItem.NewDuration?.ToString() ?? "");
                    row.Add(syncItem.Exception ?? "");

                    return row;
                })
                .Select(row => row.ToArray())
        );

        // The header is the first row, so 3 items give 4 rows.
        return reportRows.ToArray();
    }
}
