/*
 * Turns a table of rows posted by the web client into an Excel file, a CSV file or tab-separated
 * text, using export settings taken from the current app settings snapshot. The two file endpoints
 * write through FileDataExportService into a MemoryStream, rewind it and return it as an
 * octet-stream download. The clipboard endpoint returns the formatted text directly.
 */
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.DataExport.PlainText;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Export;

public class ExportData
{
    public object?[][]? Table;
}

[Route("ui-api/export")]
public class ExportController(GlobalAppSettings appSettings, FileDataExportService fileDataExportService) : Controller
{
    private readonly GlobalAppSettings _appSettings = appSettings;

    private readonly FileDataExportService _fileDataExportService = fileDataExportService;

    [Authorize]
    [HttpPost]
    [Route("toExcel")]
    public async Task<object> ToExcel([FromBody] ExportData exportData, CancellationToken cancellationToken)
    {
        // The stream is not disposed here, because the returned file result owns it and disposes
        // it after sending.
        var stream = new MemoryStream();
        var exportSettings = _appSettings.GetSnapshot().GetExportSettings();
        // The using block closes before the rewind, so the exporter is disposed before the stream
        // is read back.
        using (var exporter = await _fileDataExportService
                   .OpenAsync(stream, ExportType.Excel, exportSettings, false, cancellationToken)
                   .ConfigureAwait(false))
        {
            await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken: cancellationToken);
        }

        // Writing leaves the position at the end of the stream; without rewinding, the download
        // would be empty.
        stream.Position = 0;
        return File(stream, "application/octet-stream"); //returns a FileStreamResult
    }

    [Authorize]
    [HttpPost]
    [Route("toCsv")]
    public async Task<object> ToCsv([FromBody] ExportData exportData, CancellationToken cancellationToken)
    {
        var stream = new MemoryStream();
        var exportSettings = _appSettings.GetSnapshot().GetExportSettings();
        var exporter =
            await _fileDataExportService.OpenAsync(stream, ExportType.Csv, exportSettings, true, cancellationToken)
                .ConfigureAwait(false);
        // The finally block disposes the exporter whether writing succeeds or throws.
        try
        {
            await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken: cancellationToken);
            stream.Position = 0;
            return File(stream, "application/octet-stream");
        }
        finally
        {
            exporter?.Dispose();
        }
    }

    [Authorize]
    [HttpPost]
    [Route("toClipboard")]
    public string ToClipboard([FromBody] ExportData exportData)
    {
        return TsvPlainTextDataExporter.Format(exportData.Table, _appSettings.GetSnapshot().GetExportSettings());
    }
}
