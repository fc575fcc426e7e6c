using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using EntityTypes = Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema.EntityTypes;

namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// Keeps the timelines' activity reports up to date: a report is made anew from the timeline's
/// entities when the timeline has changes the report has not seen. "Activity" is the one report
/// kind.
/// </summary>
public class ReportService
{
    public const string ActivityReportName = "Activity";

    private readonly IActivityReportDatabase _database;
    private readonly ITimelineService _timelineService;
    private readonly ILogger<ReportService> _logger;
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    public ReportService(IActivityReportDatabase database, ITimelineService timelineService, ILogger<ReportService> logger)
    {
        _database = database;
        _timelineService = timelineService;
        _logger = logger;
    }

    public Task<Report?> GetReportAsync(string reportName, string publishKey, CancellationToken cancellationToken)
    {
        EnsureKnownReport(reportName);
        return _database.GetReportAsync(publishKey, cancellationToken);
    }

    /// <summary>
    /// The report of a timeline once it has taken in the given change sequence (or is up to date
    /// with the timeline when no sequence is given); it is brought up to date here when needed.
    /// Gives null when no report reaches that point within the timeout.
    /// </summary>
    public async Task<Report?> WaitForReportAsync(string reportName, string publishKey, int? timePeriodChangedSequence, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        EnsureKnownReport(reportName);
        var report = await _database.GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
        if (report != null && timePeriodChangedSequence != null && report.SubscriptionPosition.Sequence >= timePeriodChangedSequence)
            return report;

        var timeline = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.PublishKey == publishKey);
        if (timeline == null)
            return report;

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            report = await UpdateReportAsync(timeline, timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("The report of timeline {TimelineKey} was not up to date within {Timeout}", timeline.TimelineKey, timeout);
            return null;
        }

        return report != null && (timePeriodChangedSequence == null || report.SubscriptionPosition.Sequence >= timePeriodChangedSequence)
            ? report
            : null;
    }

    /// <summary>
    /// Brings the report of a timeline up to date with its last change, making it anew from the
    /// timeline's current entities when it is behind.
    /// </summary>
    public async Task<Report?> UpdateReportAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var report = await _database.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            var lastChangeId = timeline.GetLastChangeId();
            if (report != null && (lastChangeId == null || report.SubscriptionPosition.Equals(lastChangeId)))
                return report;

            var snapshot = await _timelineService.GetSnapshotAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
            // The report keeps the device's own ids (the entity source map) beside the server's.
            var sourceIds = new Dictionary<(string EntityType, int EntityId), string>();
            foreach (var batch in snapshot.Values.Where(c => EntityTypes.All.Contains(c.EntityType)).GroupBy(c => c.EntityType)
                         .SelectMany(byType => byType.Select(c => c.EntityId).Chunk(1000).Select(ids => (byType.Key, ids))))
                foreach (var (entityId, sourceId) in await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, batch.Key, batch.ids,
                             cancellationToken).ConfigureAwait(false))
                    sourceIds[(batch.Key, entityId)] = sourceId;
            return await _database.ReplaceReportAsync(timeline, snapshot, lastChangeId, cancellationToken, sourceIds).ConfigureAwait(false);
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>Brings the reports of the given timelines (by timeline key) up to date.</summary>
    public async Task UpdateReportsAsync(IEnumerable<string> timelineKeys, CancellationToken cancellationToken)
    {
        var keys = timelineKeys.ToHashSet();
        if (keys.Count == 0)
            return;

        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => keys.Contains(t.TimelineKey));
        foreach (var timeline in timelines)
            await UpdateReportAsync(timeline, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Brings the reports of the given timelines (by publish key) up to date.</summary>
    public async Task UpdateReportsByPublishKeyAsync(IEnumerable<string> publishKeys, CancellationToken cancellationToken)
    {
        var keys = publishKeys.ToHashSet();
        if (keys.Count == 0)
            return;

        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => keys.Contains(t.PublishKey));
        foreach (var timeline in timelines)
            await UpdateReportAsync(timeline, cancellationToken).ConfigureAwait(false);
    }

    private static void EnsureKnownReport(string reportName)
    {
        if (!string.Equals(reportName, ActivityReportName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentOutOfRangeException(nameof(reportName), reportName, "Only the activity report exists.");
    }
}
