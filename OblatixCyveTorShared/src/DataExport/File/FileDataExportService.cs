namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Opens a CSV or Excel exporter on a stream or a new file.
/// </summary>
public class FileDataExportService
{
    public Task<IDataExporter> OpenAsync(Stream stream, ExportType exportType, ExportDataSettings settings, bool leaveOpen, CancellationToken cancellationToken = default)
    {
        IDataExporter exporter = exportType switch
        {
            ExportType.Excel => new ExcelDataExporter(stream, settings, leaveOpen),
            _ => new CsvDataExporter(stream, settings, leaveOpen),
        };
        return Task.FromResult(exporter);
    }

    public Task<IDataExporter> OpenAsync(string fileName, ExportType exportType, ExportDataSettings settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        var stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        return OpenAsync(stream, exportType, settings, false, cancellationToken);
    }
}
