using System.Data;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Timelines.Sql;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Creates, reads, updates and deletes timelines and appends to their change logs. A batch of
/// changes is checked against the timeline's snapshot (every entity's current state) before it is
/// stored: change ids must follow the last one by sequence, a new entity needs an unused id, and
/// an update or delete needs an entity that exists. Callers serialize updates of one timeline
/// with TimelineLockService; the store refuses a write based on a stale timeline.
/// </summary>
public class TimelineService : ITimelineService
{
    public static class DeleteAction
    {
        public const string ApiRequest = "ApiRequest";
        public const string Republish = "Republish";
        public const string UserRequest = "UserRequest";
        public const string DeleteUser = "DeleteUser";
    }

    private readonly ITimelineDatabase _timelineDatabase;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ChangeLogCache _changeLogCache;
    private readonly IChangeLogIndexDatabase[] _indexDatabases;
    private readonly IObserver<TimelineChangesAdded>? _changesAddedObserver;

    /// <param name="indexDatabases">The change log index store, when the storage provides one; its
    /// real-time indexes are brought up to date after every stored batch.</param>
    /// <param name="changesAddedObserver">Told of every stored batch (the reports follow the change
    /// logs through it).</param>
    public TimelineService(ITimelineDatabase timelineDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        ChangeLogCache changeLogCache, IEnumerable<IChangeLogIndexDatabase> indexDatabases,
        IObserver<TimelineChangesAdded>? changesAddedObserver = null)
    {
        _changesAddedObserver = changesAddedObserver;
        _timelineDatabase = timelineDatabase;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _changeLogCache = changeLogCache;
        _indexDatabases = indexDatabases.ToArray();
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default) =>
        _timelineDatabase.GetTimelinesAsync(cancellationToken);

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        _timelineDatabase.GetTimelineAsync(timelineKey, cancellationToken);

    public async Task<Timeline?> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey,
        CancellationToken cancellationToken = default)
    {
        var timelines = await _timelineDatabase.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(t => t.SingleInstanceKey == singleInstanceKey);
    }

    public async Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(createTimeline.TimelineKey))
            throw new ArgumentException("Timeline key is required.");

        var environmentId = createTimeline.Environment.EnvironmentId
                            ?? throw new ArgumentException("Timeline environment has no environment ID.");

        if (createTimeline.SingleInstanceKey != null &&
            await GetTimelineBySingleInstanceKeyAsync(createTimeline.SingleInstanceKey, cancellationToken).ConfigureAwait(false) != null)
            throw new DBConcurrencyException($"Timeline with single instance key '{createTimeline.SingleInstanceKey}' already exists.");

        var now = TimeProviders.Clock.DateTimeUtcNow();
        var timeline = new Timeline
        {
            TimelineKey = createTimeline.TimelineKey,
            PublishKey = Guid.NewGuid().ToString("N"),
            SingleInstanceKey = createTimeline.SingleInstanceKey,
            Name = createTimeline.Name,
            OwnerId = createTimeline.OwnerId,
            EnvironmentId = environmentId,
            Schema = createTimeline.Schema,
            PublicChangeLog = ChangeLog.CreateEmpty(createTimeline.TimelineKey),
            Properties = createTimeline.Properties.ToDictionary(p => p.Name),
            Source = createTimeline.Source,
            UpdateProtocol = createTimeline.UpdateProtocol,
            DeviceUpdateState = createTimeline.DeviceUpdateState,
            LastUpdate = new TimelineLastUpdate(createTimeline.CreatedFromEnvironment ?? createTimeline.Environment, now),
            CreatedUtcTime = now,
            Timestamp = RandomSequence.Zero.Next(),
        };

        await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(createTimeline.Environment,
            createTimeline.OwnerId, createTimeline.Source != null, cancellationToken).ConfigureAwait(false);

        _changeLogCache.Remove(timeline.TimelineKey);
        await _timelineDatabase.CreateTimelineAsync(timeline, cancellationToken).ConfigureAwait(false);
        _changeLogCache.Set(timeline.TimelineKey, ChangeLogSnapshot.Empty);

        ApplicationLog.WriteInfo($"Timeline '{timeline.TimelineKey}' ({timeline.Schema.Type.Name}) created for user {timeline.OwnerId}.");
        return timeline;
    }

    public async Task DeleteTimelineAsync(string timelineKey, string deletedByInformation, SystemEnvironment? environment = null,
        CancellationToken cancellationToken = default)
    {
        await _timelineDatabase.DeleteTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        _changeLogCache.Remove(timelineKey);
        foreach (var indexDatabase in _indexDatabases)
            await indexDatabase.DeleteIndexesAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Timeline '{timelineKey}' deleted ({deletedByInformation}" +
                                 (environment?.EnvironmentId == null ? ")." : $", from environment '{environment.EnvironmentId}')."));
    }

    public Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, SystemEnvironment clientEnvironment,
        bool forceOtherEnvironment, CancellationToken cancellationToken = default)
    {
        return AddChangesAsync(timeline, changes, null, t => t, clientEnvironment, forceOtherEnvironment, cancellationToken);
    }

    public Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, IReadOnlyList<Change> changes,
        TimelinePropertyUpdates? propertyUpdates, DeviceUpdateState? deviceUpdateState,
        IReadOnlyDictionary<int, string> sourceIdMap, SystemEnvironment clientEnvironment,
        CancellationToken cancellationToken = default)
    {
        return AddChangesAsync(timeline, changes.ToArray(), sourceIdMap,
            t => t with
            {
                DeviceUpdateState = deviceUpdateState ?? t.DeviceUpdateState,
                Properties = propertyUpdates?.ApplyTo(t.Properties) ?? t.Properties,
            },
            clientEnvironment, true, cancellationToken);
    }

    private async Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes,
        IReadOnlyDictionary<int, string>? sourceIdMap, Func<Timeline, Timeline> update,
        SystemEnvironment clientEnvironment, bool forceOtherEnvironment, CancellationToken cancellationToken)
    {
        var changeLog = timeline.PublicChangeLog
                        ?? throw new InvalidOperationException($"Timeline '{timeline.TimelineKey}' has no public change log.");

        foreach (var change in changes)
        {
            if (!timeline.Schema.EntityTypes.Contains(change.EntityType))
                throw new ArgumentException($"Entity type '{change.EntityType}' is not in schema {timeline.Schema.Type.Name}.");
            if (change.EntityId <= 0)
                throw new ArgumentException($"Invalid entity ID {change.EntityId}.");
        }

        var snapshot = await GetChangeLogSnapshotAsync(timeline, cancellationToken).ConfigureAwait(false);
        var newSnapshot = snapshot.Apply(changes);

        var now = TimeProviders.Clock.DateTimeUtcNow();
        var lastChange = changes.LastOrDefault();
        var updatedChangeLog = lastChange == null
            ? changeLog
            : changeLog.WithChanges(lastChange.ChangeId, Math.Max(changeLog.EntityId, changes.Max(c => c.EntityId)), now);

        var updated = update(timeline) with
        {
            PublicChangeLog = updatedChangeLog,
            LastUpdate = new TimelineLastUpdate(clientEnvironment, now),
        };

        if (forceOtherEnvironment && clientEnvironment.EnvironmentId == timeline.EnvironmentId)
        {
            await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(clientEnvironment, timeline.OwnerId,
                timeline.Source != null, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            updated = await _timelineDatabase.UpdateTimelineAsync(timeline, updated, changes, sourceIdMap, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            _changeLogCache.Remove(timeline.TimelineKey);
            throw;
        }

        _changeLogCache.Set(timeline.TimelineKey, newSnapshot);
        foreach (var indexDatabase in _indexDatabases)
            await indexDatabase.UpdateIndexesAsync(timeline.TimelineKey, changes, cancellationToken).ConfigureAwait(false);
        if (changes.Length > 0)
            _changesAddedObserver?.OnNext(new TimelineChangesAdded(updated, changes));
        return updated;
    }

    public async Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence? afterChangeId,
        int maxChangeCount, CancellationToken cancellationToken = default)
    {
        var timeline = await _timelineDatabase.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        if (timeline?.PublicChangeLog == null)
            throw new TimelineNotFoundException(timelineKey);

        var lastChangeId = timeline.GetLastChangeId();
        if (afterChangeId != null && (lastChangeId == null || afterChangeId.Sequence > lastChangeId.Sequence))
            throw new DBConcurrencyException($"Change '{afterChangeId.Format()}' is not in the change log of timeline '{timelineKey}'.");

        var changes = await _timelineDatabase.GetChangesAsync(timelineKey, afterChangeId?.Sequence ?? 0, cancellationToken)
            .ConfigureAwait(false);

        // The client must know the change it names: a different change with the same sequence
        // means its copy of the change log is not this one.
        if (afterChangeId != null && afterChangeId.Sequence > 0)
        {
            var known = await _timelineDatabase.GetChangesAsync(timelineKey, afterChangeId.Sequence - 1, cancellationToken)
                .ConfigureAwait(false);
            if (known.FirstOrDefault()?.ChangeId.Equals(afterChangeId) != true)
                throw new DBConcurrencyException($"Change '{afterChangeId.Format()}' is not in the change log of timeline '{timelineKey}'.");
        }

        return new TimelineChanges(timeline, changes.Take(maxChangeCount).ToArray());
    }

    public async Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates,
        CancellationToken cancellationToken = default)
    {
        var updated = timeline with
        {
            Properties = propertyUpdates.ApplyTo(timeline.Properties),
            Timestamp = timeline.Timestamp.Next(),
        };
        return await _timelineDatabase.UpdateTimelineAsync(timeline, updated, [], null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string environmentId, bool isExternal,
        SystemEnvironment clientEnvironment, CancellationToken cancellationToken = default)
    {
        var updated = timeline with
        {
            EnvironmentId = environmentId,
            Timestamp = timeline.Timestamp.Next(),
            LastUpdate = new TimelineLastUpdate(clientEnvironment, TimeProviders.Clock.DateTimeUtcNow()),
        };
        return await _timelineDatabase.UpdateTimelineAsync(timeline, updated, [], null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Dictionary<string, Change>> GetChangesBySourceIdsAsync(string timelineKey, string entityType,
        string[] sourceIds, CancellationToken cancellationToken = default)
    {
        var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        var changeSequences = await _timelineDatabase.GetSourceIdChangeSequencesAsync(timelineKey, entityType, sourceIds, cancellationToken)
            .ConfigureAwait(false);
        var snapshot = await GetChangeLogSnapshotAsync(timeline, cancellationToken).ConfigureAwait(false);

        // The source map keeps the sequence of each entity's last change, which is also the
        // change id of the entity's snapshot entry.
        var entitiesBySequence = snapshot.Entities.Values
            .Where(c => c.EntityType == entityType)
            .ToDictionary(c => c.ChangeId.Sequence);

        var result = new Dictionary<string, Change>();
        foreach (var (sourceId, sequence) in changeSequences)
        {
            if (entitiesBySequence.TryGetValue(sequence, out var change))
                result[sourceId] = change;
        }
        return result;
    }

    public async Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType,
        int[] entityIds, CancellationToken cancellationToken = default)
    {
        var result = await _timelineDatabase.GetSourceIdsByEntityIdsAsync(timelineKey, entityType, entityIds, cancellationToken)
            .ConfigureAwait(false);
        return new Dictionary<int, string>(result);
    }

    public async Task<IReadOnlyDictionary<int, Change>> GetSnapshotAsync(string timelineKey,
        CancellationToken cancellationToken = default)
    {
        var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        var snapshot = await GetChangeLogSnapshotAsync(timeline, cancellationToken).ConfigureAwait(false);
        return snapshot.Entities
            .Where(e => e.Value.ChangeType != ChangeType.Delete)
            .ToDictionary(e => e.Key, e => e.Value);
    }

    private async Task<Timeline> GetExistingTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        return await _timelineDatabase.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
               ?? throw new TimelineNotFoundException(timelineKey);
    }

    /// <summary>
    /// The cached snapshot, brought up to the timeline's last change by reading the changes after it.
    /// </summary>
    private async Task<ChangeLogSnapshot> GetChangeLogSnapshotAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        var lastSequence = timeline.GetLastChangeId()?.Sequence ?? 0;
        var snapshot = _changeLogCache.Get(timeline.TimelineKey);
        if (snapshot == null || snapshot.LastSequence > lastSequence)
            snapshot = ChangeLogSnapshot.Empty;

        if (snapshot.LastSequence < lastSequence)
        {
            var changes = await _timelineDatabase.GetChangesAsync(timeline.TimelineKey, snapshot.LastSequence, cancellationToken)
                .ConfigureAwait(false);
            snapshot = snapshot.Apply(changes.Where(c => c.ChangeId.Sequence <= lastSequence));
            _changeLogCache.Set(timeline.TimelineKey, snapshot);
        }

        return snapshot;
    }
}
