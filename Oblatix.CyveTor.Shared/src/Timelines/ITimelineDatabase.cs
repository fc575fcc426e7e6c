using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Where timelines and their change logs are kept. Writes of a timeline are optimistic: they fail
/// with DBConcurrencyException when the stored timeline is no longer the one the writer read.
/// </summary>
public interface ITimelineDatabase
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    /// <summary>
    /// Throws DBConcurrencyException when a timeline with the key exists.
    /// </summary>
    Task CreateTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the stored state of <paramref name="current"/> with <paramref name="updated"/>, adding
    /// the changes (and the device source ids of their entities) in the same transaction.
    /// </summary>
    Task<Timeline> UpdateTimelineAsync(Timeline current, Timeline updated, Change[] changes,
        IReadOnlyDictionary<int, string>? sourceIdMap, CancellationToken cancellationToken);

    /// <summary>
    /// The changes whose sequence is after the given one, in order.
    /// </summary>
    Task<Change[]> GetChangesAsync(string timelineKey, long afterSequence, CancellationToken cancellationToken);

    /// <summary>
    /// For each device source id known in the timeline, the sequence of the last change of its entity.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> GetSourceIdChangeSequencesAsync(string timelineKey, string entityType,
        string[] sourceIds, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<int, string>> GetSourceIdsByEntityIdsAsync(string timelineKey, string entityType,
        int[] entityIds, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<TimelineEnvironment[]> GetEnvironmentsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stores the environment in place of the one with its environment id.
    /// </summary>
    Task SaveEnvironmentAsync(TimelineEnvironment environment, CancellationToken cancellationToken);

    /// <summary>
    /// A short text about the timelines held: how many, and when the latest was last updated.
    /// </summary>
    Task<string> GetLatestTimelinesInfoAsync(CancellationToken cancellationToken);
}
