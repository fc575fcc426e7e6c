/*
 * Runs a whole export through the file export service in two ways. One variant streams rows into
 * an in-memory stream and returns that stream as a download response. The other writes a complete
 * array of rows to a named file. Both open an exporter, write every row and then close the
 * exporter.
 */
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.DataExport
{
    public static class FileDataExportServiceExtensions
    {
        public static async Task<FileStreamResult> GetExportFileAsync(this FileDataExportService fileDataExportService,
            IAsyncEnumerable<object[]> table,
            ExportType exportType, ExportDataSettings exportSettings, CancellationToken cancellationToken)
        {
            // The whole export is held in memory. The stream is not disposed here because the
            // returned FileStreamResult takes it over and disposes it after the response is
            // written.
            var stream = new MemoryStream();
            using var exporter = await fileDataExportService.OpenAsync(stream, exportType, exportSettings, true, cancellationToken).ConfigureAwait(false);
            await foreach (var line in table.WithCancellation(cancellationToken))
            {
                await exporter.WriteLineAsync(line, cancellationToken);
            }
            // Close is awaited before the rewind, so the exporter finishes writing into the stream
            // before anything reads from it.
            await exporter.CloseAsync(cancellationToken);

            // Without the rewind, the response would start at the end of the written data and send
            // an empty body.
            stream.Position = 0;
            return new FileStreamResult(stream, "application/octet-stream");
        }

        public static async Task GetExportFileAsync(this FileDataExportService exportService,
            string fileName, ExportType exportType, ExportDataSettings exportSettings, object[][] exportData,
            CancellationToken cancellationToken = default)
        {
            using var exporter = await exportService.OpenAsync(fileName, exportType, exportSettings, cancellationToken).ConfigureAwait(false);
            await exporter.WriteAllLinesAndCloseAsync(exportData, cancellationToken).ConfigureAwait(false);
        }
    }
}
