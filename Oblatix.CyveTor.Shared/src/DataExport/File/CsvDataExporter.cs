using System.Text;
using Oblatix.CyveTor.Shared.DataExport.Formatting;

namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// CSV writer (UTF-8 with BOM, CRLF line ends). Cells holding the delimiter, a quote or a line
/// break are quoted, with quotes doubled.
/// </summary>
public sealed class CsvDataExporter : IDataExporter
{
    private readonly StreamWriter _writer;
    private readonly ExportDataSettings _settings;
    private readonly string _delimiter;
    private bool _closed;

    public CsvDataExporter(Stream stream, ExportDataSettings settings, bool leaveOpen, bool autoFlush = false)
    {
        _writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, leaveOpen) { NewLine = "\r\n", AutoFlush = autoFlush };
        _settings = settings;
        _delimiter = settings.GetCsvDelimiter();
    }

    public async Task WriteLineAsync(object?[] line, CancellationToken cancellationToken = default)
    {
        var text = string.Join(_delimiter, line.Select(c => Escape(ExportValueFormatHelper.FormatCell(c, _settings))));
        await _writer.WriteLineAsync(text.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteAllLinesAsync(IEnumerable<object?[]>? lines, bool firstRowIsHeader, CancellationToken cancellationToken = default)
    {
        foreach (var line in lines ?? [])
            await WriteLineAsync(line, cancellationToken).ConfigureAwait(false);
    }

    private string Escape(string value) =>
        value.Contains(_delimiter) || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        if (_closed)
            return;
        _closed = true;
        await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        await _writer.DisposeAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_closed)
            return;
        _closed = true;
        _writer.Flush();
        _writer.Dispose();
    }

    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);
}
