using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Shared.DataExport.Exporter;

/// <summary>
/// Opens an activity exporter on a new CSV or Excel file.
/// </summary>
public class ActivityExporterService
{
    private readonly FileDataExportService _fileDataExportService;

    public ActivityExporterService(FileDataExportService fileDataExportService)
    {
        _fileDataExportService = fileDataExportService;
    }

    /// <summary>
    /// timelineType and baseTimelineType name the kind of activities (the schema of their
    /// timelines); with includeNotes the notes get a column.
    /// </summary>
    public async Task<ActivityExporter> OpenAsync(ExportDataSettings settings, string fileName, ExportType exportType, string? timelineType,
        string? baseTimelineType, bool includeNotes, CancellationToken cancellationToken)
    {
        var exporter = await _fileDataExportService.OpenAsync(fileName, exportType, settings, cancellationToken).ConfigureAwait(false);
        return new ActivityExporter(exporter, timelineType ?? baseTimelineType, includeNotes, exportType == ExportType.Excel ? 1_048_575 : int.MaxValue);
    }
}

/// <summary>
/// Writes activities as rows: device, start, end, duration in hours, name, group and notes. The
/// times are cut to the exported range. ExportActivityAsync gives false once the file is full.
/// </summary>
public sealed class ActivityExporter : IAsyncDisposable, IDisposable
{
    private readonly IDataExporter _exporter;
    private readonly string? _timelineType;
    private readonly bool _includeNotes;
    private readonly int _maxRows;
    private int _rows;

    public ActivityExporter(IDataExporter exporter, string? timelineType, bool includeNotes, int maxRows)
    {
        _exporter = exporter;
        _timelineType = timelineType;
        _includeNotes = includeNotes;
        _maxRows = maxRows;
    }

    public Task ExportHeaderAsync(CancellationToken cancellationToken)
    {
        _rows++;
        object?[] header = _includeNotes
            ? ["Device", "Start", "End", "Duration (h)", "Name", "Group", "Notes"]
            : ["Device", "Start", "End", "Duration (h)", "Name", "Group"];
        return _exporter.WriteLineAsync(header, cancellationToken);
    }

    public async Task<bool> ExportActivityAsync(ActivityReportActivity activity, string? environmentName, DateTime from, DateTime to,
        CancellationToken cancellationToken)
    {
        if (_rows >= _maxRows)
            return false;

        var start = activity.StartTime.DateTime < from ? from : activity.StartTime.DateTime;
        var end = activity.EndTime.DateTime > to ? to : activity.EndTime.DateTime;
        if (end <= start)
            return true;

        var group = activity.GroupList?.Key ?? activity.Group?.Name ?? activity.Group?.Key;
        object?[] row = _includeNotes
            ? [environmentName, start, end, Math.Round((end - start).TotalHours, 4), activity.Name, group, activity.Notes]
            : [environmentName, start, end, Math.Round((end - start).TotalHours, 4), activity.Name, group];
        await _exporter.WriteLineAsync(row, cancellationToken).ConfigureAwait(false);
        _rows++;
        return _rows < _maxRows;
    }

    public string? TimelineType => _timelineType;

    public async ValueTask DisposeAsync() => await _exporter.DisposeAsync().ConfigureAwait(false);

    public void Dispose() => _exporter.Dispose();
}
