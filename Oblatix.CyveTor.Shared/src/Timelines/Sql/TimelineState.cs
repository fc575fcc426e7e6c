using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines.Sql;

/// <summary>
/// The JSON forms in which timelines, changes and environments are stored.
/// </summary>
internal static class TimelineState
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    };

    private sealed class SchemaTypeData
    {
        public string Name { get; set; } = null!;
        public string Version { get; set; } = null!;
        public SchemaTypeData? BaseType { get; set; }
    }

    private sealed class TimelineData
    {
        public string TimelineKey { get; set; } = null!;
        public string PublishKey { get; set; } = null!;
        public string? SingleInstanceKey { get; set; }
        public string? Name { get; set; }
        public int OwnerId { get; set; }
        public string EnvironmentId { get; set; } = null!;
        public SchemaTypeData Schema { get; set; } = null!;
        public string[] EntityTypes { get; set; } = [];
        public bool HasPublicChangeLog { get; set; }
        public string? LastChangeId { get; set; }
        public int EntityId { get; set; }
        public string? LastGarbageCollectedChangeId { get; set; }
        public DateTime? LastChangeAddedUtcTime { get; set; }
        public TimelineProperty[] Properties { get; set; } = [];
        public string? SourceName { get; set; }
        public TimelineUpdateProtocol UpdateProtocol { get; set; }
        public string? UpdateKey { get; set; }
        public string? UpdateData { get; set; }
        public bool HasDeviceUpdateState { get; set; }
        public string? ConnectionState { get; set; }
        public Dictionary<string, string?>? LastUpdateEnvironment { get; set; }
        public DateTime LastUpdateUtcTime { get; set; }
        public DateTime CreatedUtcTime { get; set; }
        public string Timestamp { get; set; } = null!;
    }

    private sealed class ChangeData
    {
        public string ChangeId { get; set; } = null!;
        public ChangeType ChangeType { get; set; }
        public string EntityType { get; set; } = null!;
        public int EntityId { get; set; }
        public JObject? OldValues { get; set; }
        public JObject? NewValues { get; set; }
        public DateTime AddedUtcTime { get; set; }
        public string? ChangeBy { get; set; }
    }

    private sealed class EnvironmentData
    {
        public Dictionary<string, string?> Environment { get; set; } = new();
        public int? OwnerId { get; set; }
        public string? DeviceDisplayName { get; set; }
        public bool IsExternal { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; } = null!;
    }

    public static string SerializeTimeline(Timeline timeline)
    {
        var data = new TimelineData
        {
            TimelineKey = timeline.TimelineKey,
            PublishKey = timeline.PublishKey,
            SingleInstanceKey = timeline.SingleInstanceKey,
            Name = timeline.Name,
            OwnerId = timeline.OwnerId,
            EnvironmentId = timeline.EnvironmentId,
            Schema = ToData(timeline.Schema.Type),
            EntityTypes = timeline.Schema.EntityTypes.ToArray(),
            HasPublicChangeLog = timeline.PublicChangeLog != null,
            LastChangeId = timeline.PublicChangeLog?.LastChangeId?.Format(),
            EntityId = timeline.PublicChangeLog?.EntityId ?? 0,
            LastGarbageCollectedChangeId = timeline.PublicChangeLog?.LastGarbageCollectedChangeId?.Format(),
            LastChangeAddedUtcTime = timeline.PublicChangeLog?.LastChangeAddedUtcTime,
            Properties = timeline.Properties.Values.ToArray(),
            SourceName = timeline.Source?.Name,
            UpdateProtocol = timeline.UpdateProtocol,
            HasDeviceUpdateState = timeline.DeviceUpdateState != null,
            UpdateKey = timeline.DeviceUpdateState?.UpdateKey,
            UpdateData = timeline.DeviceUpdateState?.UpdateData,
            ConnectionState = timeline.ConnectionState,
            LastUpdateEnvironment = ToData(timeline.LastUpdate.Environment),
            LastUpdateUtcTime = timeline.LastUpdate.UpdatedUtcTime,
            CreatedUtcTime = timeline.CreatedUtcTime,
            Timestamp = timeline.Timestamp.Format(),
        };
        return JsonConvert.SerializeObject(data, Settings);
    }

    public static Timeline DeserializeTimeline(string json, long storageVersion)
    {
        var data = JsonConvert.DeserializeObject<TimelineData>(json, Settings)!;
        return new Timeline
        {
            TimelineKey = data.TimelineKey,
            PublishKey = data.PublishKey,
            SingleInstanceKey = data.SingleInstanceKey,
            Name = data.Name,
            OwnerId = data.OwnerId,
            EnvironmentId = data.EnvironmentId,
            Schema = FindSchema(FromData(data.Schema), data.EntityTypes),
            PublicChangeLog = data.HasPublicChangeLog
                ? new ChangeLog(data.TimelineKey, RandomSequence.Parse(data.LastChangeId), data.EntityId,
                    RandomSequence.Parse(data.LastGarbageCollectedChangeId), data.LastChangeAddedUtcTime)
                : null,
            Properties = data.Properties.ToDictionary(p => p.Name),
            Source = data.SourceName == null ? null : new TimelineSource(data.SourceName),
            UpdateProtocol = data.UpdateProtocol,
            DeviceUpdateState = data.HasDeviceUpdateState ? new DeviceUpdateState(data.UpdateKey, data.UpdateData) : null,
            ConnectionState = data.ConnectionState,
            LastUpdate = new TimelineLastUpdate(FromData(data.LastUpdateEnvironment), data.LastUpdateUtcTime),
            CreatedUtcTime = data.CreatedUtcTime,
            Timestamp = RandomSequence.Parse(data.Timestamp),
            StorageVersion = storageVersion,
        };
    }

    public static byte[] SerializeChanges(IEnumerable<Change> changes)
    {
        var data = changes.Select(c => new ChangeData
        {
            ChangeId = c.ChangeId.Format(),
            ChangeType = c.ChangeType,
            EntityType = c.EntityType,
            EntityId = c.EntityId,
            OldValues = c.OldValues?.ToJObject(),
            NewValues = c.NewValues?.ToJObject(),
            AddedUtcTime = c.AddedUtcTime,
            ChangeBy = c.ChangeBy,
        }).ToArray();
        return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Settings));
    }

    public static Change[] DeserializeChanges(byte[] content)
    {
        var data = JsonConvert.DeserializeObject<ChangeData[]>(System.Text.Encoding.UTF8.GetString(content), Settings)!;
        return data.Select(c => new Change(
            RandomSequence.Parse(c.ChangeId),
            c.ChangeType,
            c.EntityType,
            c.EntityId,
            c.OldValues == null ? null : EntityValues.FromJObject(c.OldValues),
            c.NewValues == null ? null : EntityValues.FromJObject(c.NewValues),
            false,
            c.AddedUtcTime,
            c.ChangeBy)).ToArray();
    }

    public static string SerializeEnvironment(TimelineEnvironment environment)
    {
        return JsonConvert.SerializeObject(new EnvironmentData
        {
            Environment = ToData(environment.Environment)!,
            OwnerId = environment.OwnerId,
            DeviceDisplayName = environment.GivenDisplayName,
            IsExternal = environment.IsExternal,
            UpdatedUtcTime = environment.UpdatedUtcTime,
            Timestamp = environment.Timestamp.Format(),
        }, Settings);
    }

    public static TimelineEnvironment DeserializeEnvironment(string json)
    {
        var data = JsonConvert.DeserializeObject<EnvironmentData>(json, Settings)!;
        return new TimelineEnvironment(FromData(data.Environment)!, data.OwnerId, data.DeviceDisplayName, data.IsExternal,
            data.UpdatedUtcTime, RandomSequence.Parse(data.Timestamp));
    }

    private static Dictionary<string, string?>? ToData(SystemEnvironment? environment) =>
        environment?.ToDictionary(kv => kv.Key, kv => (string?)kv.Value?.ToString());

    private static SystemEnvironment? FromData(Dictionary<string, string?>? data)
    {
        if (data == null)
            return null;
        var environment = new SystemEnvironment();
        foreach (var (key, value) in data)
            environment.Add(key, value);
        return environment;
    }

    private static SchemaTypeData ToData(ChangeLogSchemaType type) => new()
    {
        Name = type.Name,
        Version = type.Version.ToString(),
        BaseType = type.BaseType == null ? null : ToData(type.BaseType),
    };

    private static ChangeLogSchemaType FromData(SchemaTypeData data) =>
        new(data.Name, Version.Parse(data.Version), data.BaseType == null ? null : FromData(data.BaseType));

    private static ChangeLogSchema FindSchema(ChangeLogSchemaType type, string[] entityTypes) =>
        ChangeLogSchemas.All.FirstOrDefault(s => s.Type.Equals(type)) ?? new ChangeLogSchema(type, entityTypes);
}
