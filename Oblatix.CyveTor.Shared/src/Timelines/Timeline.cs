using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// A timeline as stored on the server: who owns it, which device (environment) it comes from, its
/// schema, properties and its public change log. Immutable; updates give a new instance.
/// Timestamp changes whenever the timeline's own data (not its changes) changes, so clients know
/// to clear their caches.
/// </summary>
public record Timeline
{
    public static class TimelineTypes
    {
        public const string Applications = "CyveTor/Applications";
        public const string Documents = "CyveTor/Documents";
        public const string ComputerUsage = "CyveTor/ComputerUsage";
        public const string Tags = "CyveTor/Tags";
        public const string AutoTags = "CyveTor/AutoTags";
    }

    public string TimelineKey { get; init; } = null!;
    public string PublishKey { get; init; } = null!;
    public string? SingleInstanceKey { get; init; }
    public string? Name { get; init; }
    public int OwnerId { get; init; }
    public string EnvironmentId { get; init; } = null!;
    public ChangeLogSchema Schema { get; init; } = null!;

    /// <summary>
    /// Null for a private timeline: its changes stay on its device.
    /// </summary>
    public ChangeLog? PublicChangeLog { get; init; }

    public IReadOnlyDictionary<string, TimelineProperty> Properties { get; init; } =
        new Dictionary<string, TimelineProperty>();

    public TimelineSource? Source { get; init; }
    public TimelineUpdateProtocol UpdateProtocol { get; init; }
    public DeviceUpdateState? DeviceUpdateState { get; init; }
    public string? ConnectionState { get; init; }
    public TimelineLastUpdate LastUpdate { get; init; } = null!;
    public DateTime CreatedUtcTime { get; init; }
    public RandomSequence Timestamp { get; init; } = null!;

    /// <summary>
    /// The version of the stored timeline this instance was read as; a write based on an older
    /// version is refused.
    /// </summary>
    public long StorageVersion { get; init; }

    public RandomSequence? GetLastChangeId() => PublicChangeLog?.LastChangeId;

    public bool IsTimelinePrivate() => PublicChangeLog == null;

    public string? GetConnectionState() => ConnectionState;

    public DateTime? GetDeviceLastChangeAddedUtcTime() => PublicChangeLog?.LastChangeAddedUtcTime;

    /// <summary>
    /// The name the timeline's device is shown under: its environment's display name, or else the
    /// device name the environment reported.
    /// </summary>
    public string? GetDeviceDisplayName(TimelineEnvironment? timelineEnvironment = null) => timelineEnvironment?.DeviceDisplayName;
}
