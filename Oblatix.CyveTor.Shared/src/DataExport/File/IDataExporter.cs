namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Writes a table row by row into a CSV or Excel file. The file is complete after CloseAsync (or
/// Dispose).
/// </summary>
public interface IDataExporter : IDisposable, IAsyncDisposable
{
    Task WriteLineAsync(object?[] line, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes all rows; with firstRowIsHeader the first row is marked as the header (bold in
    /// Excel).
    /// </summary>
    Task WriteAllLinesAsync(IEnumerable<object?[]>? lines, bool firstRowIsHeader, CancellationToken cancellationToken = default);

    Task CloseAsync(CancellationToken cancellationToken = default);
}

public static class DataExporterExtensions
{
    public static async Task WriteAllLinesAndCloseAsync(this IDataExporter exporter, IEnumerable<object?[]> lines, CancellationToken cancellationToken = default)
    {
        await exporter.WriteAllLinesAsync(lines, true, cancellationToken).ConfigureAwait(false);
        await exporter.CloseAsync(cancellationToken).ConfigureAwait(false);
    }
}
