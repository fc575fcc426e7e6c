using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// What is needed to create a timeline. ServerMaster and MasterWithActivitiesUpdateProtocol
/// timelines are filled by their device; External timelines are filled by the server or read
/// from an outside source.
/// </summary>
public record CreateTimeline
{
    public string TimelineKey { get; init; } = null!;
    public string? SingleInstanceKey { get; init; }
    public string? Name { get; init; }
    public int OwnerId { get; init; }
    public ChangeLogSchema Schema { get; init; } = null!;
    public SystemEnvironment Environment { get; init; } = null!;
    public SystemEnvironment? CreatedFromEnvironment { get; init; }
    public TimelineProperty[] Properties { get; init; } = [];
    public TimelineSource? Source { get; init; }
    public TimelineUpdateProtocol UpdateProtocol { get; init; }
    public DeviceUpdateState? DeviceUpdateState { get; init; }
    public IReadOnlyDictionary<int, string>? SourceIdMap { get; init; }

    public static CreateTimeline ServerMaster(
        string timelineKey,
        string? singleInstanceKey,
        SystemEnvironment sourceEnvironment,
        int ownerId,
        string? name,
        ChangeLogSchema schema,
        TimelineProperty[]? timelineProperties,
        SystemEnvironment? createdFromEnvironment)
    {
        return new CreateTimeline
        {
            TimelineKey = timelineKey,
            SingleInstanceKey = singleInstanceKey,
            Environment = sourceEnvironment,
            OwnerId = ownerId,
            Name = name,
            Schema = schema,
            Properties = timelineProperties ?? [],
            CreatedFromEnvironment = createdFromEnvironment,
            UpdateProtocol = TimelineUpdateProtocol.Changes,
        };
    }

    public static CreateTimeline External(
        string timelineKey,
        string? singleInstanceKey,
        SystemEnvironment sourceEnvironment,
        int ownerId,
        string? name,
        ChangeLogSchema schema,
        TimelineProperty[]? timelineProperties,
        SystemEnvironment? createdFromEnvironment,
        TimelineSource? source = null)
    {
        return ServerMaster(timelineKey, singleInstanceKey, sourceEnvironment, ownerId, name, schema,
            timelineProperties, createdFromEnvironment) with { Source = source };
    }

    /// <summary>
    /// An external timeline without a name or properties, as the calendar plugins create it.
    /// </summary>
    public static CreateTimeline External(string timelineKey, string? singleInstanceKey, SystemEnvironment sourceEnvironment,
        int ownerId, ChangeLogSchema externalSource, SystemEnvironment? environment, TimelineSource? source = null) =>
        External(timelineKey, singleInstanceKey, sourceEnvironment, ownerId, null, externalSource, null, environment, source);

    /// <summary>
    /// A timeline of a legacy (V2) device, which sends activity updates by source id.
    /// </summary>
    public static CreateTimeline MasterWithActivitiesUpdateProtocol(
        string timelineKey,
        int ownerId,
        string? name,
        ChangeLogSchema schema,
        TimelineProperty[]? timelineProperties,
        DeviceUpdateState? deviceUpdateState,
        IReadOnlyDictionary<int, string>? sourceIdMap,
        string? singleInstanceKey,
        SystemEnvironment environment)
    {
        return new CreateTimeline
        {
            TimelineKey = timelineKey,
            SingleInstanceKey = singleInstanceKey,
            Environment = environment,
            OwnerId = ownerId,
            Name = name,
            Schema = schema,
            Properties = timelineProperties ?? [],
            CreatedFromEnvironment = environment,
            UpdateProtocol = TimelineUpdateProtocol.SourceIds,
            DeviceUpdateState = deviceUpdateState,
            SourceIdMap = sourceIdMap,
        };
    }
}
