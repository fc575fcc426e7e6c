using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// Lets the activity reports follow the timelines' change logs: once changes are stored, the
/// timeline's report is brought up to date in the background, so the clients' activity reads
/// (which answer from the reports) see them.
/// </summary>
public sealed class TimelineReportUpdater : IDisposable
{
    private readonly Lazy<ReportService> _reportService;
    private readonly IDisposable _subscription;

    /// <param name="reportService">Lazy: the report store comes from the storage plugin, which is
    /// registered after this is made.</param>
    public TimelineReportUpdater(IObservable<TimelineChangesAdded> changesAdded, Lazy<ReportService> reportService)
    {
        _reportService = reportService;
        _subscription = changesAdded.Subscribe(e => _ = UpdateReportAsync(e.Timeline));
    }

    private async Task UpdateReportAsync(Timeline timeline)
    {
        try
        {
            // Off the uploading request: the report is made after the change log is stored.
            await Task.Yield();
            await _reportService.Value.UpdateReportAsync(timeline, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError($"The report of timeline '{timeline.TimelineKey}' could not be brought up to date.");
            ApplicationLog.WriteError(exception);
        }
    }

    public void Dispose() => _subscription.Dispose();
}
