using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines.DataRetention;

/// <summary>
/// While data retention is on, deletes once a day (and once at start) every activity that ended
/// before the retention period, by appending delete changes to the timelines' change logs.
/// </summary>
public class DataRetentionStartupService : IStartupService
{
    private static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    private readonly GlobalAppSettings _appSettings;
    private readonly ITimelineService _timelineService;
    private readonly TimelineLockService _timelineLockService;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public DataRetentionStartupService(GlobalAppSettings appSettings, ITimelineService timelineService,
        TimelineLockService timelineLockService)
    {
        _appSettings = appSettings;
        _timelineService = timelineService;
        _timelineLockService = timelineLockService;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _stop = new CancellationTokenSource();
        var stopToken = _stop.Token;
        _loop = Task.Run(async () =>
        {
            while (!stopToken.IsCancellationRequested)
            {
                try
                {
                    await DeleteOldDataAsync(DateTime.UtcNow, stopToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!stopToken.IsCancellationRequested)
                {
                    ApplicationLog.WriteError(ex);
                }

                try
                {
                    await Task.Delay(Interval, stopToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }, CancellationToken.None);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stop?.Cancel();
        if (_loop != null)
            await _loop.ConfigureAwait(false);
    }

    /// <summary>
    /// Returns how many activities were deleted.
    /// </summary>
    public async Task<int> DeleteOldDataAsync(DateTime utcNow, CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot().GetTimelineDataRetentionSettings();
        if (settings.Enabled != true || settings.RetentionPeriod == null)
            return 0;

        var cutoff = settings.RetentionPeriod.Before(DateOnly.FromDateTime(utcNow)).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var deleted = 0;
        foreach (var timelineKey in (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                 .Where(t => t.PublicChangeLog != null && t.Source == null)
                 .Select(t => t.TimelineKey))
        {
            using var timelineLock = await _timelineLockService
                .LockAndGetTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            var timeline = timelineLock.Timeline;
            var snapshot = await _timelineService.GetSnapshotAsync(timelineKey, cancellationToken).ConfigureAwait(false);

            var changeId = timeline.GetLastChangeId() ?? RandomSequence.Zero;
            var deletes = new List<Change>();
            foreach (var entity in snapshot.Values.Where(e => e.EntityType == EntityTypes.Activity).OrderBy(e => e.EntityId))
            {
                var interval = ActivityTimeInterval.FromValues(entity.NewValues);
                if (interval == null || interval.EndUtc >= cutoff)
                    continue;
                changeId = changeId.Next();
                deletes.Add(entity.CreateDelete(changeId));
            }

            if (deletes.Count == 0)
                continue;

            await _timelineService.AddChangesAsync(timeline, deletes.ToArray(), timeline.LastUpdate.Environment ?? new SystemEnvironment { { "environmentId", timeline.EnvironmentId } },
                false, cancellationToken).ConfigureAwait(false);
            deleted += deletes.Count;
            ApplicationLog.WriteInfo($"Data retention deleted {deletes.Count} activities of timeline '{timelineKey}' ended before {cutoff:yyyy-MM-dd}.");
        }

        return deleted;
    }
}
