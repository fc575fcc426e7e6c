using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    Task<Timeline?> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken = default);

    Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default);

    Task DeleteTimelineAsync(string timelineKey, string deletedByInformation, SystemEnvironment? environment = null,
        CancellationToken cancellationToken = default);

    Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, SystemEnvironment clientEnvironment,
        bool forceOtherEnvironment, CancellationToken cancellationToken = default);

    Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, IReadOnlyList<Change> changes,
        TimelinePropertyUpdates? propertyUpdates, DeviceUpdateState? deviceUpdateState,
        IReadOnlyDictionary<int, string> sourceIdMap, SystemEnvironment clientEnvironment,
        CancellationToken cancellationToken = default);

    Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence? afterChangeId,
        int maxChangeCount, CancellationToken cancellationToken = default);

    Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates,
        CancellationToken cancellationToken = default);

    Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string environmentId, bool isExternal,
        SystemEnvironment clientEnvironment, CancellationToken cancellationToken = default);

    /// <summary>
    /// The current state (a snapshot change) of each entity of the type known by one of the
    /// device source ids; deleted entities give their delete change.
    /// </summary>
    Task<Dictionary<string, Change>> GetChangesBySourceIdsAsync(string timelineKey, string entityType,
        string[] sourceIds, CancellationToken cancellationToken = default);

    Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The current state of every entity of the timeline that is not deleted, by entity id.
    /// </summary>
    Task<IReadOnlyDictionary<int, Change>> GetSnapshotAsync(string timelineKey, CancellationToken cancellationToken = default);
}
