using Oblatix.CyveTor.Shared.Logging.LogEntries;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Reporting.Diagnostics;

/// <summary>How far one timeline's report has taken in the timeline's changes.</summary>
public record TimelineReportProgress(CommonReportTimeline Timeline, int ProgressPercentage, Exception? Exception);

/// <summary>How far a report kind is over all timelines.</summary>
public record ReportProgress(string ReportName, int ProgressPercentage, bool UpToDate, Exception? Exception, TimelineReportProgress[]? Timelines);

public class ReportingDiagnostics
{
    private readonly IActivityReportDatabase _database;
    private readonly ITimelineService _timelineService;
    private readonly CommonReportingQueries _commonReportingQueries;

    public ReportingDiagnostics(IActivityReportDatabase database, ITimelineService timelineService, CommonReportingQueries commonReportingQueries)
    {
        _database = database;
        _timelineService = timelineService;
        _commonReportingQueries = commonReportingQueries;
    }

    /// <summary>
    /// Per timeline, the share of its change sequence that its report has taken in (100 when the
    /// report is at the timeline's last change or the timeline has none).
    /// </summary>
    public async Task<ReportProgress[]> GetReportProgressAsync(CancellationToken cancellationToken)
    {
        try
        {
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.PublishKey);
            var reports = (await _database.GetReportsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(r => r.PublishKey);
            var commonTimelines = await _commonReportingQueries.GetTimelinesAsync(null, null, cancellationToken).ConfigureAwait(false);

            var progress = commonTimelines
                .Select(t => new TimelineReportProgress(t,
                    GetProgress(timelines.GetValueOrDefault(t.TimelinePublishKey), reports.GetValueOrDefault(t.TimelinePublishKey)), null))
                .ToArray();
            var total = progress.Length == 0 ? 100 : (int)Math.Floor(progress.Average(p => p.ProgressPercentage));
            return [new ReportProgress(ReportService.ActivityReportName, total, progress.All(p => p.ProgressPercentage == 100), null, progress)];
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return [new ReportProgress(ReportService.ActivityReportName, 0, false, exception, null)];
        }
    }

    public static int GetProgress(Timeline? timeline, Report? report)
    {
        var last = timeline?.GetLastChangeId();
        if (last == null || last.Sequence <= 0)
            return 100;
        if (report == null)
            return 0;
        if (report.SubscriptionPosition.Equals(last))
            return 100;
        return Math.Clamp((int)Math.Floor(report.SubscriptionPosition.Sequence * 100.0 / last.Sequence), 0, 99);
    }
}

/// <summary>
/// Deletes reports so they are made again from the timelines' changes.
/// </summary>
public class ReportUpdateController
{
    private readonly IActivityReportDatabase _database;
    private readonly ReportService _reportService;

    public ReportUpdateController(IActivityReportDatabase database, ReportService reportService)
    {
        _database = database;
        _reportService = reportService;
    }

    public async Task DeleteAllReportsAsync(string reportName, CancellationToken cancellationToken)
    {
        EnsureKnownReport(reportName);
        var publishKeys = (await _database.GetReportsAsync(cancellationToken).ConfigureAwait(false)).Select(r => r.PublishKey).ToArray();
        foreach (var publishKey in publishKeys)
            await _database.DeleteReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
        await _reportService.UpdateReportsByPublishKeyAsync(publishKeys, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteReportAsync(string reportName, string timelinePublishKey, CancellationToken cancellationToken)
    {
        EnsureKnownReport(reportName);
        await _database.DeleteReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);
        await _reportService.UpdateReportsByPublishKeyAsync([timelinePublishKey], cancellationToken).ConfigureAwait(false);
    }

    private static void EnsureKnownReport(string reportName)
    {
        if (!string.Equals(reportName, ReportService.ActivityReportName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentOutOfRangeException(nameof(reportName), reportName, "Only the activity report exists.");
    }
}

/// <summary>
/// A text about the state of the reports for the diagnostics log.
/// </summary>
public class DiagnosticsReportGenerator
{
    private readonly ReportingDiagnostics _reportingDiagnostics;
    private readonly IActivityReportDatabase _database;

    public DiagnosticsReportGenerator(ReportingDiagnostics reportingDiagnostics, IActivityReportDatabase database)
    {
        _reportingDiagnostics = reportingDiagnostics;
        _database = database;
    }

    public async Task<string> CreateReportAsync(CancellationToken cancellationToken)
    {
        var lines = new List<string> { "Reports:" };
        foreach (var progress in await _reportingDiagnostics.GetReportProgressAsync(cancellationToken).ConfigureAwait(false))
        {
            lines.Add($"  {progress.ReportName}: {progress.ProgressPercentage}%{(progress.UpToDate ? " (up to date)" : "")}{(progress.Exception != null ? " error: " + progress.Exception.Message : "")}");
            foreach (var timeline in progress.Timelines ?? [])
                lines.Add($"    {timeline.Timeline.SchemaName} {timeline.Timeline.TimelineKey} of user {timeline.Timeline.Owner.UserId}: {timeline.ProgressPercentage}%");
        }

        lines.Add("Latest reports: " + await _database.GetLatestReportsAsync(5, cancellationToken).ConfigureAwait(false));
        return string.Join(Environment.NewLine, lines);
    }
}

public class DiagnosticsReportLogEntry : LogEntry
{
    private readonly string _report;

    public DiagnosticsReportLogEntry(string report)
    {
        _report = report;
    }

    public override string Message => "Diagnostics report" + Environment.NewLine + _report;
}
