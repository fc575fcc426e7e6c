using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.UserReporting.Sql;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using EntityTypes = Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema.EntityTypes;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

/// <summary>
/// Turns the current entities of a timeline (folders, groups, group lists and activities of its
/// change log) into the rows of its report: which report group type each group has, the common
/// groups, and the seconds per group and hour.
/// </summary>
public class ReportBuilder
{
    private static readonly HashSet<string> ActivityFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "groupId", "groupListId", "isActive", "notes", "relatedActivityId", ActivityTimeInterval.FieldName,
    };

    private readonly Timeline _timeline;
    private readonly Change[] _activities;
    private readonly Dictionary<int, ReportGroup> _groups;
    private readonly Dictionary<int, ReportGroupList> _groupLists;
    private readonly IReadOnlyDictionary<(string EntityType, int EntityId), string> _sourceIds;

    public ReportBuilder(Timeline timeline, IReadOnlyDictionary<int, Change> snapshot, string tablePrefix,
        IReadOnlyDictionary<(string EntityType, int EntityId), string>? sourceIds = null)
    {
        _timeline = timeline;
        _sourceIds = sourceIds ?? new Dictionary<(string, int), string>();
        var live = snapshot.Values.Where(c => c.ChangeType != ChangeType.Delete && c.NewValues != null).ToArray();

        SchemaName = timeline.Schema.Type.Name;
        BaseSchemaName = timeline.Schema.Type.BaseType?.Name;
        Kind = GetKind(SchemaName, BaseSchemaName);

        Folders = live.Where(c => c.EntityType == EntityTypes.Folder).Select(CreateFolder).ToList();
        Folders.ForEach(f => f.SourceId = SourceIdOf(EntityTypes.Folder, f.FolderId));
        _groups = live.Where(c => c.EntityType == EntityTypes.Group).Select(CreateGroup).ToDictionary(g => g.GroupId);
        _groupLists = live.Where(c => c.EntityType == EntityTypes.GroupList).Select(CreateGroupList).ToDictionary(g => g.GroupListId);
        _activities = live.Where(c => c.EntityType == EntityTypes.Activity).ToArray();
    }

    /// <summary>What a timeline's groups are, from its schema.</summary>
    public enum TimelineKind
    {
        Applications,
        Documents,
        ComputerUsage,
        Tags,
        AutoTags,
        Categories,
        Other,
    }

    public string SchemaName { get; }
    public string? BaseSchemaName { get; }
    public TimelineKind Kind { get; }

    public List<ReportFolder> Folders { get; }
    public IReadOnlyCollection<ReportGroup> Groups => _groups.Values;
    public IReadOnlyCollection<ReportGroupList> GroupLists => _groupLists.Values;

    /// <summary>Common ids of a group under the report group types its time is also counted in.</summary>
    public Dictionary<(int GroupId, byte ReportGroupType), int> ExtraCommonIds { get; } = new();

    public static TimelineKind GetKind(string schemaName, string? baseSchemaName)
    {
        foreach (var name in new[] { schemaName, baseSchemaName })
        {
            switch (name)
            {
                case Timeline.TimelineTypes.Applications: return TimelineKind.Applications;
                case Timeline.TimelineTypes.Documents: return TimelineKind.Documents;
                case Timeline.TimelineTypes.ComputerUsage: return TimelineKind.ComputerUsage;
                case Timeline.TimelineTypes.Tags: return TimelineKind.Tags;
                case Timeline.TimelineTypes.AutoTags: return TimelineKind.AutoTags;
                case ReportGroupTypeMap.CategoriesSchema: return TimelineKind.Categories;
            }
        }

        return TimelineKind.Other;
    }

    /// <summary>
    /// The report group type of a group: the timeline's kind, where documents are web pages when
    /// their key is a URL and files otherwise.
    /// </summary>
    public static ReportGroupType GetGroupType(TimelineKind kind, string key) => kind switch
    {
        TimelineKind.Applications => ReportGroupType.Application,
        TimelineKind.Documents => IsWebKey(key) ? ReportGroupType.Web : ReportGroupType.File,
        TimelineKind.ComputerUsage => ReportGroupType.ComputerUsage,
        TimelineKind.Tags or TimelineKind.AutoTags => ReportGroupType.Tag,
        TimelineKind.Categories => ReportGroupType.Category,
        _ => ReportGroupType.Project,
    };

    private static bool IsWebKey(string key) =>
        key.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || key.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        || (!key.Contains('\\') && !key.Contains('/') && key.Contains('.') && !key.Contains(' '));

    /// <summary>The other report group types whose time tables a group's time also goes into.</summary>
    public IEnumerable<byte> ExtraTimeTypes(ReportGroup group) => Kind switch
    {
        TimelineKind.Applications => [(byte)ReportGroupType.Application0000Shift],
        TimelineKind.Documents => [(byte)ReportGroupType.Document, (byte)ReportGroupType.Document0000Shift],
        TimelineKind.ComputerUsage => [(byte)ReportGroupType.ActiveComputerUsage],
        _ => [],
    };

    public DbQueryParameter[] TimelineParameters(int reportId) =>
    [
        DbQueryParameter.Create("ReportId", reportId),
        DbQueryParameter.Create("TimelineKey", _timeline.TimelineKey),
        DbQueryParameter.Create("PublishKey", _timeline.PublishKey),
        DbQueryParameter.Create("Name", _timeline.Name),
        DbQueryParameter.Create("SchemaName", SchemaName),
        DbQueryParameter.Create("SchemaVersion", _timeline.Schema.Type.Version.ToString()),
        DbQueryParameter.Create("BaseSchemaName", BaseSchemaName),
        DbQueryParameter.Create("BaseSchemaVersion", _timeline.Schema.Type.BaseType?.Version.ToString()),
        DbQueryParameter.Create("OwnerId", _timeline.OwnerId),
        DbQueryParameter.Create("EnvironmentId", _timeline.EnvironmentId),
        DbQueryParameter.Create("Other", null),
    ];

    public DbQueryParameter[] FolderParameters(int reportId, ReportFolder folder) =>
    [
        DbQueryParameter.Create("ReportId", reportId),
        DbQueryParameter.Create("FolderId", folder.FolderId),
        DbQueryParameter.Create("Key", folder.Key),
        DbQueryParameter.Create("Name", folder.Name),
        DbQueryParameter.Create("Color", folder.Color),
        DbQueryParameter.Create("SourceId", folder.SourceId),
        DbQueryParameter.Create("CurrentChangeSequence", folder.CurrentChangeSequence),
        DbQueryParameter.Create("CurrentChangeRandomValue", folder.CurrentChangeRandomValue),
        DbQueryParameter.Create("Other", SqlEntityReportDatabase.WriteOther(folder.Other)),
    ];

    public DbRow GroupRow(int reportId, ReportGroup g) => DbRow.Create(
        reportId, g.GroupId, (int)g.ReportGroupType, g.KeyHash, g.Key, g.Name, g.Color, g.SkipColor, g.Icon16, g.Icon32, g.FolderId, g.GroupType,
        g.IsBillable, g.CommonId, g.SourceId, g.CurrentChangeSequence, g.CurrentChangeRandomValue, SqlEntityReportDatabase.WriteOther(g.Other));

    public DbQueryParameter[] GroupListParameters(int reportId, ReportGroupList g) =>
    [
        DbQueryParameter.Create("ReportId", reportId),
        DbQueryParameter.Create("GroupListId", g.GroupListId),
        DbQueryParameter.Create("ReportGroupType", (short)g.ReportGroupType),
        DbQueryParameter.Create("KeyHash", g.KeyHash),
        DbQueryParameter.Create("Key", g.Key),
        DbQueryParameter.Create("Name", g.Name),
        DbQueryParameter.Create("Color", g.Color),
        DbQueryParameter.Create("IsBillable", g.IsBillable),
        DbQueryParameter.Create("CommonId", g.CommonId),
        DbQueryParameter.Create("SourceId", g.SourceId),
        DbQueryParameter.Create("CurrentChangeSequence", g.CurrentChangeSequence),
        DbQueryParameter.Create("CurrentChangeRandomValue", g.CurrentChangeRandomValue),
        DbQueryParameter.Create("Other", SqlEntityReportDatabase.WriteOther(g.Other)),
    ];

    public ActivityReportActivity[] CreateActivities(int reportId)
    {
        var result = new List<ActivityReportActivity>();
        foreach (var change in _activities)
        {
            var values = change.NewValues!;
            var interval = ActivityTimeInterval.FromValues(values);
            if (interval == null)
                continue;

            var groupId = values.GetValue<int?>("groupId");
            var groupListId = values.GetValue<int?>("groupListId");
            var group = groupId != null ? _groups.GetValueOrDefault(groupId.Value) : null;
            var groupList = groupListId != null ? _groupLists.GetValueOrDefault(groupListId.Value) : null;

            result.Add(new ActivityReportActivity
            {
                ReportId = reportId,
                ActivityId = change.EntityId,
                Name = values.GetValue<string>("name") ?? group?.Name ?? groupList?.Name,
                GroupId = group?.GroupId,
                CommonGroupId = group?.CommonId,
                GroupListId = groupList?.GroupListId,
                CommonGroupListId = groupList?.CommonId,
                IsActive = values.GetValue<bool?>("isActive"),
                IsBillable = groupList?.IsBillable ?? group?.IsBillable ?? false,
                StartTime = interval.Start,
                EndTime = interval.End,
                Notes = values.GetValue<string>("notes"),
                RelatedActivityId = values.GetValue<int?>("relatedActivityId") ?? values.GetValue<int?>("RelatedActivityId"),
                SourceId = SourceIdOf(EntityTypes.Activity, change.EntityId),
                CurrentChangeSequence = change.ChangeId.Sequence,
                CurrentChangeRandomValue = change.ChangeId.RandomValue,
                Other = GetOther(values, ActivityFields),
                Group = group,
                GroupList = groupList,
            });
        }

        return result.OrderBy(a => a.ActivityId).ToArray();
    }

    public DbRow ActivityRow(ActivityReportActivity a) => DbRow.Create(
        a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable,
        Local(a.StartTime.DateTime), Local(a.StartTime.UtcDateTime), Local(a.EndTime.DateTime), Local(a.EndTime.UtcDateTime),
        a.Notes, a.RelatedActivityId, a.SourceId, a.CurrentChangeSequence, a.CurrentChangeRandomValue, SqlEntityReportDatabase.WriteOther(a.Other));

    /// <summary>
    /// The seconds of every group (and group list, and the single tags of a tag list) per local
    /// clock hour (Day tables) and per year, hour of day and weekday (Year tables).
    /// </summary>
    public Dictionary<(byte ReportGroupType, ActivityReportTimeTableRule Rule), DbRow[]> CreateGroupTimeRows(int reportId,
        IEnumerable<ActivityReportActivity> activities)
    {
        var seconds = new Dictionary<(byte Type, DateTime Hour, int CommonId), int>();
        if (Kind != TimelineKind.AutoTags)
        {
            foreach (var activity in activities)
            {
                foreach (var (type, commonId) in GetTimeTargets(activity))
                {
                    foreach (var (hour, hourSeconds) in SplitByHour(activity.StartTime.DateTime, activity.EndTime.DateTime))
                    {
                        var key = (type, hour, commonId);
                        seconds[key] = seconds.GetValueOrDefault(key) + hourSeconds;
                    }
                }
            }
        }

        var result = new Dictionary<(byte, ActivityReportTimeTableRule), DbRow[]>();
        foreach (var byType in seconds.GroupBy(kv => kv.Key.Type))
        {
            result[(byType.Key, ActivityReportTimeTableRule.Day)] = byType
                .Select(kv => DbRow.Create(reportId, kv.Key.Hour, kv.Key.CommonId, kv.Value))
                .ToArray();
            result[(byType.Key, ActivityReportTimeTableRule.Year)] = byType
                .GroupBy(kv => (Hour: new DateTime(kv.Key.Hour.Year, 1, 1).AddHours(kv.Key.Hour.Hour), DayOfWeek: (int)kv.Key.Hour.DayOfWeek, kv.Key.CommonId))
                .Select(g => DbRow.Create(reportId, g.Key.Hour, g.Key.DayOfWeek, g.Key.CommonId, g.Sum(kv => kv.Value)))
                .ToArray();
        }

        return result;
    }

    private IEnumerable<(byte Type, int CommonId)> GetTimeTargets(ActivityReportActivity activity)
    {
        if (activity.Group is { CommonId: not null } group)
        {
            yield return (group.ReportGroupType, group.CommonId.Value);
            foreach (var extraType in ExtraTimeTypes(group))
            {
                if (extraType == (byte)ReportGroupType.ActiveComputerUsage && activity.IsActive == false)
                    continue;
                if (ExtraCommonIds.TryGetValue((group.GroupId, extraType), out var commonId))
                    yield return (extraType, commonId);
            }
        }

        if (activity.GroupList is { CommonId: not null } groupList)
        {
            yield return (groupList.ReportGroupType, groupList.CommonId.Value);
            foreach (var tag in groupList.Groups.Where(g => g.CommonId != null).DistinctBy(g => g.CommonId))
                yield return (tag.ReportGroupType, tag.CommonId!.Value);
        }
    }

    /// <summary>Whole seconds of [start, end) in each clock hour it touches.</summary>
    public static IEnumerable<(DateTime Hour, int Seconds)> SplitByHour(DateTime start, DateTime end)
    {
        var hour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0);
        while (hour < end)
        {
            var next = hour.AddHours(1);
            var from = start > hour ? start : hour;
            var to = end < next ? end : next;
            var secs = (int)Math.Round((to - from).TotalSeconds);
            if (secs > 0)
                yield return (hour, secs);
            hour = next;
        }
    }

    public DbRow? CreateSummaryRow(int reportId, ActivityReportActivity[] activities)
    {
        if (activities.Length == 0)
            return null;

        var first = activities.OrderBy(a => a.StartTime.DateTime).ThenBy(a => a.ActivityId).First();
        var last = activities.OrderByDescending(a => a.EndTime.DateTime).ThenByDescending(a => a.ActivityId).First();
        var active = activities.Where(a => a.IsActive != false).ToArray();
        var activeFirst = active.OrderBy(a => a.StartTime.DateTime).ThenBy(a => a.ActivityId).FirstOrDefault();
        var activeLast = active.OrderByDescending(a => a.EndTime.DateTime).ThenByDescending(a => a.ActivityId).FirstOrDefault();

        return DbRow.Create(reportId,
            first.ActivityId, Local(first.StartTime.DateTime), Local(first.StartTime.UtcDateTime),
            last.ActivityId, Local(last.EndTime.DateTime), Local(last.EndTime.UtcDateTime),
            activeFirst?.ActivityId, activeFirst != null ? Local(activeFirst.StartTime.DateTime) : null,
            activeFirst != null ? Local(activeFirst.StartTime.UtcDateTime) : null,
            activeLast?.ActivityId, activeLast != null ? Local(activeLast.EndTime.DateTime) : null,
            activeLast != null ? Local(activeLast.EndTime.UtcDateTime) : null);
    }

    private static ReportFolder CreateFolder(Change change)
    {
        var values = change.NewValues!;
        return new ReportFolder
        {
            FolderId = change.EntityId,
            Key = values.GetValue<string>("key"),
            Name = values.GetValue<string>("name"),
            Color = values.GetValue<string>("color"),
            CurrentChangeSequence = change.ChangeId.Sequence,
            CurrentChangeRandomValue = change.ChangeId.RandomValue,
            Other = GetOther(values, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "key", "name", "color" }),
        };
    }

    private ReportGroup CreateGroup(Change change)
    {
        var values = change.NewValues!;
        var key = values.GetValue<string>("key") ?? values.GetValue<string>("name") ?? change.EntityId.ToString();
        var name = values.GetValue<string>("name") ?? key;
        return new ReportGroup
        {
            GroupId = change.EntityId,
            SourceId = SourceIdOf(EntityTypes.Group, change.EntityId),
            ReportGroupType = (byte)GetGroupType(Kind, key),
            KeyHash = ReportHelper.CreateKeyHash(key),
            Key = key,
            Name = name,
            Color = values.GetValue<string>("color"),
            SkipColor = values.GetValue<bool?>("skipColor") ?? false,
            Icon16 = values.GetValue<byte[]>("icon16"),
            Icon32 = values.GetValue<byte[]>("icon32"),
            FolderId = values.GetValue<int?>("folderId"),
            GroupType = values.GetValue<string>("type") ?? values.GetValue<string>("groupType"),
            IsBillable = Kind is TimelineKind.Tags or TimelineKind.AutoTags && TagLabels.IsBillable(key),
            CurrentChangeSequence = change.ChangeId.Sequence,
            CurrentChangeRandomValue = change.ChangeId.RandomValue,
            Other = GetOther(values, new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "key", "name", "color", "skipColor", "icon16", "icon32", "folderId", "type", "groupType" }),
        };
    }

    private ReportGroupList CreateGroupList(Change change)
    {
        var values = change.NewValues!;
        var groupIds = values.GetValue<int[]>("groupIds") ?? [];
        var groups = groupIds.Where(_groups.ContainsKey).Select(id => _groups[id]).ToArray();
        var key = values.GetValue<string>("key") ?? string.Join(", ", groups.Select(g => g.Key));
        return new ReportGroupList
        {
            GroupListId = change.EntityId,
            SourceId = SourceIdOf(EntityTypes.GroupList, change.EntityId),
            ReportGroupType = (byte)ReportGroupType.Tags,
            KeyHash = ReportHelper.CreateKeyHash(key),
            Key = key,
            Name = values.GetValue<string>("name") ?? key,
            Color = values.GetValue<string>("color"),
            IsBillable = TagLabels.IsBillable(key),
            CurrentChangeSequence = change.ChangeId.Sequence,
            CurrentChangeRandomValue = change.ChangeId.RandomValue,
            GroupIds = groups.Select(g => g.GroupId).ToArray(),
            Groups = groups,
            Other = GetOther(values, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "key", "name", "color", "groupIds" }),
        };
    }

    private static Dictionary<string, object?>? GetOther(EntityValues values, HashSet<string> known)
    {
        var other = values.Keys.Where(k => !known.Contains(k))
            .ToDictionary(k => k, k => values.GetToken(k) is JValue v ? v.Value : values.GetToken(k)?.ToString());
        return other.Count == 0 ? null : other;
    }

    private string? SourceIdOf(string entityType, int entityId) => _sourceIds.GetValueOrDefault((entityType, entityId));

    private static DateTime Local(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
}
