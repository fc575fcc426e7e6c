namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Opens a CSV or Excel exporter on a stream or a new file. A caller's stream stays open, for the
/// caller to rewind and send; the exporter closes only the file it opened itself.
/// </summary>
public class FileDataExportService
{
    /// <param name="autoFlush">A CSV line is in the stream as soon as it is written.</param>
    public Task<IDataExporter> OpenAsync(Stream stream, ExportType exportType, ExportDataSettings settings, bool autoFlush, CancellationToken cancellationToken = default) =>
        Task.FromResult(Open(stream, exportType, settings, autoFlush, leaveOpen: true));

    private static IDataExporter Open(Stream stream, ExportType exportType, ExportDataSettings settings, bool autoFlush, bool leaveOpen) => exportType switch
    {
        ExportType.Excel => new ExcelDataExporter(stream, settings, leaveOpen),
        _ => new CsvDataExporter(stream, settings, leaveOpen, autoFlush),
    };

    public Task<IDataExporter> OpenAsync(string fileName, ExportType exportType, ExportDataSettings settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        var stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        return Task.FromResult(Open(stream, exportType, settings, false, leaveOpen: false));
    }
}
