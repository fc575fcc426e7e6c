using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.TimelineEntities;

/// <summary>
/// A batch of server-side edits of one timeline's entities, built on its snapshot: change ids and
/// new entity ids follow the timeline's last ones, and each change is applied to the working
/// snapshot, so later edits in the batch see earlier ones. The caller holds the timeline's lock.
/// </summary>
public class TimelineEdit
{
    private readonly Dictionary<int, Change> _entities;
    private RandomSequence _lastChangeId;
    private int _lastEntityId;

    public Timeline Timeline { get; }
    public string? ChangeBy { get; }
    public List<Change> Changes { get; } = new();

    private TimelineEdit(Timeline timeline, IReadOnlyDictionary<int, Change> snapshot, string? changeBy)
    {
        Timeline = timeline;
        ChangeBy = changeBy;
        _entities = new Dictionary<int, Change>(snapshot);
        _lastChangeId = timeline.GetLastChangeId() ?? RandomSequence.Zero;
        _lastEntityId = Math.Max(timeline.PublicChangeLog?.EntityId ?? 0, snapshot.Keys.DefaultIfEmpty(0).Max());
    }

    public static async Task<TimelineEdit> StartAsync(ITimelineService timelineService, Timeline timeline, string? changeBy,
        CancellationToken cancellationToken)
    {
        var snapshot = await timelineService.GetSnapshotAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
        return new TimelineEdit(timeline, snapshot, changeBy);
    }

    /// <summary>
    /// The entities that exist now (deleted ones left out).
    /// </summary>
    public IEnumerable<Change> Entities => _entities.Values;

    public IEnumerable<Change> OfType(string entityType) => _entities.Values.Where(e => e.EntityType == entityType);

    public Change? Get(int entityId) => _entities.GetValueOrDefault(entityId);

    public Change Create(string entityType, EntityValues values)
    {
        _lastChangeId = _lastChangeId.Next();
        var change = Change.CreateNew(_lastChangeId, entityType, ++_lastEntityId, values, ChangeBy);
        return Add(change);
    }

    /// <summary>
    /// Sets the given values of the entity; null when they are all set already.
    /// </summary>
    public Change? Update(Change entity, EntityValues values)
    {
        var change = entity.CreateUpdate(_lastChangeId.Next(), values, ChangeBy);
        if (change == null)
            return null;
        _lastChangeId = change.ChangeId;
        return Add(change);
    }

    public Change Delete(Change entity)
    {
        _lastChangeId = _lastChangeId.Next();
        var change = entity.CreateDelete(_lastChangeId, ChangeBy);
        Changes.Add(change);
        _entities.Remove(entity.EntityId);
        return change;
    }

    private Change Add(Change change)
    {
        Changes.Add(change);
        var snapshot = change.ApplyTo(_entities.GetValueOrDefault(change.EntityId));
        _entities[change.EntityId] = snapshot;
        return snapshot;
    }

    /// <summary>
    /// Stores the batch (nothing when it is empty) and returns the updated timeline.
    /// </summary>
    public async Task<Timeline> SaveAsync(ITimelineService timelineService, CancellationToken cancellationToken)
    {
        if (Changes.Count == 0)
            return Timeline;
        var environment = Timeline.LastUpdate.Environment
                          ?? new SystemEnvironment { { SystemEnvironment.EnvironmentIdKey, Timeline.EnvironmentId } };
        return await timelineService.AddChangesAsync(Timeline, Changes.ToArray(), environment, false, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the given local-time ranges from an activity: an activity inside a range is
    /// deleted, one that reaches into a range is shortened, and one that spans a range is split
    /// in two (the later part becomes a new activity with the same values).
    /// </summary>
    public void CutOut(Change activity, IEnumerable<(DateTime Start, DateTime End)> localRanges)
    {
        var pieces = new List<ActivityTimeInterval>();
        var interval = ActivityTimeInterval.FromValues(activity.NewValues);
        if (interval == null)
            return;
        pieces.Add(interval);

        foreach (var (start, end) in localRanges)
        {
            pieces = pieces.SelectMany(p => Subtract(p, start, end)).ToList();
        }

        if (pieces.Count == 1 && pieces[0].Start == interval.Start && pieces[0].End == interval.End)
            return;

        if (pieces.Count == 0)
        {
            Delete(activity);
            return;
        }

        Update(activity, EntityValues.CreateNonNullValues(pieces[0].CreateFieldValue()));
        foreach (var piece in pieces.Skip(1))
        {
            var values = activity.NewValues!.Merge(EntityValues.CreateNonNullValues(piece.CreateFieldValue()));
            Create(EntityTypes.Activity, values);
        }
    }

    private static IEnumerable<ActivityTimeInterval> Subtract(ActivityTimeInterval interval, DateTime start, DateTime end)
    {
        if (end <= interval.StartLocal || start >= interval.EndLocal)
        {
            yield return interval;
            yield break;
        }

        if (start > interval.StartLocal &&
            ActivityTimeInterval.CreateValidOrNull(interval.Start, interval.Start + (start - interval.StartLocal)) is { } before)
            yield return before;
        if (end < interval.EndLocal &&
            ActivityTimeInterval.CreateValidOrNull(interval.End - (interval.EndLocal - end), interval.End) is { } after)
            yield return after;
    }
}
