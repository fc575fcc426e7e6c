using ClosedXML.Excel;
using Oblatix.CyveTor.Shared.DataExport.Formatting;

namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Excel (.xlsx) writer on ClosedXML: one worksheet, numbers and dates kept as typed cells, the
/// header row bold. The workbook is saved into the stream on close.
/// </summary>
public sealed class ExcelDataExporter : IDataExporter
{
    private readonly Stream _stream;
    private readonly ExportDataSettings _settings;
    private readonly bool _leaveOpen;
    private readonly XLWorkbook _workbook = new();
    private readonly IXLWorksheet _sheet;
    private int _row;
    private bool _closed;

    public ExcelDataExporter(Stream stream, ExportDataSettings settings, bool leaveOpen)
    {
        _stream = stream;
        _settings = settings;
        _leaveOpen = leaveOpen;
        _sheet = _workbook.Worksheets.Add("Export");
    }

    public Task WriteLineAsync(object?[] line, CancellationToken cancellationToken = default)
    {
        _row++;
        for (var i = 0; i < line.Length; i++)
            SetCell(_sheet.Cell(_row, i + 1), line[i]);
        return Task.CompletedTask;
    }

    public async Task WriteAllLinesAsync(IEnumerable<object?[]>? lines, bool firstRowIsHeader, CancellationToken cancellationToken = default)
    {
        var first = true;
        foreach (var line in lines ?? [])
        {
            await WriteLineAsync(line, cancellationToken).ConfigureAwait(false);
            if (first && firstRowIsHeader)
                _sheet.Row(_row).Style.Font.Bold = true;
            first = false;
        }
    }

    private void SetCell(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                break;
            case int or long or short or byte or double or float or decimal:
                cell.Value = Convert.ToDouble(value);
                break;
            case bool b:
                cell.Value = b;
                break;
            case DateTime or DateTimeOffset or DateOnly when _settings.DateTimeFormatType == ExportDateTimeFormat.ISO8601:
                var dateTime = value switch
                {
                    DateTime d => d,
                    DateTimeOffset d => d.DateTime,
                    DateOnly d => d.ToDateTime(TimeOnly.MinValue),
                    _ => default,
                };
                cell.Value = dateTime;
                cell.Style.DateFormat.Format = dateTime.TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd hh:mm:ss";
                break;
            default:
                cell.Value = ExportValueFormatHelper.FormatCell(value, _settings);
                break;
        }
    }

    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        Close();
        return Task.CompletedTask;
    }

    private void Close()
    {
        if (_closed)
            return;
        _closed = true;
        _sheet.Columns().AdjustToContents();
        _workbook.SaveAs(_stream);
        _workbook.Dispose();
        _stream.Flush();
        if (!_leaveOpen)
            _stream.Dispose();
    }

    public void Dispose() => Close();

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }
}
