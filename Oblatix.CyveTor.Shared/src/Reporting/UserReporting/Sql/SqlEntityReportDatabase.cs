using System.Data.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.Sql;

namespace Oblatix.CyveTor.Shared.Reporting.UserReporting.Sql;

/// <summary>
/// Reads and writes the entity tables of the reports (Timeline, Folder, Group, GroupList,
/// GroupListItem) with the SQL of the database kind.
/// </summary>
public class SqlEntityReportDatabase : IEntityReportDatabase
{
    private readonly ISqlEntityReportDatabaseProvider _provider;
    private readonly SqlReportingDatabase _database;
    private readonly SqlEntityReportCache _cache;
    private readonly ILogger<SqlEntityReportDatabase> _logger;

    public SqlEntityReportDatabase(ISqlEntityReportDatabaseProvider provider, SqlReportingDatabase database, SqlEntityReportCache cache,
        ILogger<SqlEntityReportDatabase> logger)
    {
        _provider = provider;
        _database = database;
        _cache = cache;
        _logger = logger;
    }

    public ISqlEntityReportDatabaseProvider Provider => _provider;

    public async Task<ReportTimeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryAsync(_provider.GetTimelinesSql(), null, ReadTimeline, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ReportGroupList[]> GetGroupListsAsync(string publishKey, string[] keys, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var reportId = await GetReportIdAsync(connection, publishKey, cancellationToken).ConfigureAwait(false);
        if (reportId == null || keys.Length == 0)
            return [];

        var hashes = keys.Select(CommonQueries.ReportHelper.CreateKeyHash).Distinct().ToArray();
        return await ReadGroupListsAsync(connection, reportId.Value, null, hashes, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ReportGroup[]> GetGroupsAsync(string publishKey, int[] groupIds, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var reportId = await GetReportIdAsync(connection, publishKey, cancellationToken).ConfigureAwait(false);
        if (reportId == null || groupIds.Length == 0)
            return [];
        return await ReadGroupsAsync(connection, reportId.Value, groupIds, cancellationToken).ConfigureAwait(false);
    }

    public async Task<int?> GetGroupIdAsync(string publishKey, int commonId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var reportId = await GetReportIdAsync(connection, publishKey, cancellationToken).ConfigureAwait(false);
        if (reportId == null)
            return null;
        var ids = await connection.QueryAsync(_provider.GetGroupIdSql(commonId), [DbQueryParameter.Create("ReportId", reportId.Value)],
            r => Convert.ToInt32(r.GetValue(0)), cancellationToken).ConfigureAwait(false);
        return ids.Length == 0 ? null : ids[0];
    }

    public async Task<int?> GetGroupListIdAsync(string publishKey, int commonId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var reportId = await GetReportIdAsync(connection, publishKey, cancellationToken).ConfigureAwait(false);
        if (reportId == null)
            return null;
        var ids = await connection.QueryAsync(_provider.GetGroupListIdSql(commonId), [DbQueryParameter.Create("ReportId", reportId.Value)],
            r => Convert.ToInt32(r.GetValue(0)), cancellationToken).ConfigureAwait(false);
        return ids.Length == 0 ? null : ids[0];
    }

    public async IAsyncEnumerable<CommonGroupOperatingSystem> GetCommonGroupsOperatingSystemsAsync(int[] commonGroupIds,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (commonGroupIds.Length == 0)
            yield break;
        using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(_provider.GetCommonGroupsOperatingSystemSql(commonGroupIds), null,
            r => (CommonId: Convert.ToInt32(r.GetValue(0)), OperatingSystem: r.IsDBNull(1) ? null : r.GetString(1)), cancellationToken).ConfigureAwait(false);
        foreach (var group in rows.Where(r => r.OperatingSystem != null).GroupBy(r => r.CommonId))
            yield return new CommonGroupOperatingSystem(group.Key, group.First().OperatingSystem!);
    }

    /// <summary>The report id of a publish key, or null when the timeline has no report.</summary>
    public async Task<int?> GetReportIdAsync(IDatabaseQueryable queryable, string publishKey, CancellationToken cancellationToken)
    {
        if (_cache.TryGetByPublishKey(publishKey, out var cached))
            return cached;

        var rows = await queryable.QueryAsync(
            $"select ReportId, TimelineKey from {TablePrefix}Timeline where PublishKey = @PublishKey",
            [DbQueryParameter.Create("PublishKey", publishKey)],
            r => (ReportId: Convert.ToInt32(r.GetValue(0)), TimelineKey: r.GetString(1)), cancellationToken).ConfigureAwait(false);
        if (rows.Length == 0)
            return null;
        _cache.Set(rows[0].TimelineKey, publishKey, rows[0].ReportId);
        return rows[0].ReportId;
    }

    public string TablePrefix => _provider.GroupTable.Name[..^"Group".Length];

    public async Task<ReportGroup[]> ReadGroupsAsync(IDatabaseQueryable queryable, int reportId, int[]? groupIds, CancellationToken cancellationToken)
    {
        var result = new List<ReportGroup>();
        foreach (var batch in (groupIds ?? [0]).Chunk(500))
        {
            var parameters = new List<DbQueryParameter> { DbQueryParameter.Create("ReportId", reportId) };
            string[]? names = null;
            if (groupIds != null)
            {
                names = batch.Select((_, i) => "GroupId" + i).ToArray();
                parameters.AddRange(batch.Select((id, i) => DbQueryParameter.Create(names[i], id)));
            }

            result.AddRange(await queryable.QueryAsync(_provider.GetGroupsSql(names, null, null), parameters, ReadGroup, cancellationToken)
                .ConfigureAwait(false));
        }

        return result.ToArray();
    }

    public async Task<ReportGroupList[]> ReadGroupListsAsync(IDatabaseQueryable queryable, int reportId, int[]? groupListIds, string[]? keyHashes,
        CancellationToken cancellationToken)
    {
        var parameters = new List<DbQueryParameter> { DbQueryParameter.Create("ReportId", reportId) };
        string[]? idNames = null;
        string[]? hashNames = null;
        if (groupListIds != null)
        {
            idNames = groupListIds.Select((_, i) => "GroupListId" + i).ToArray();
            parameters.AddRange(groupListIds.Select((id, i) => DbQueryParameter.Create(idNames[i], id)));
        }

        if (keyHashes != null)
        {
            hashNames = keyHashes.Select((_, i) => "KeyHash" + i).ToArray();
            parameters.AddRange(keyHashes.Select((h, i) => DbQueryParameter.Create(hashNames[i], h)));
        }

        var lists = await queryable.QueryAsync(_provider.GetGroupListsSql(idNames, hashNames), parameters, ReadGroupList, cancellationToken)
            .ConfigureAwait(false);
        if (lists.Length == 0)
            return lists;

        var itemParameters = new List<DbQueryParameter> { DbQueryParameter.Create("ReportId", reportId) };
        var itemNames = lists.Select((_, i) => "GroupListId" + i).ToArray();
        itemParameters.AddRange(lists.Select((l, i) => DbQueryParameter.Create(itemNames[i], l.GroupListId)));
        var items = await queryable.QueryAsync(_provider.GetGroupListItemsSql(itemNames), itemParameters,
            r => (GroupListId: Convert.ToInt32(r.GetValue(0)), GroupId: Convert.ToInt32(r.GetValue(1)), DisplayOrder: Convert.ToInt32(r.GetValue(2))),
            cancellationToken).ConfigureAwait(false);
        var itemsByList = items.GroupBy(i => i.GroupListId).ToDictionary(g => g.Key, g => g.OrderBy(i => i.DisplayOrder).Select(i => i.GroupId).ToArray());

        var groups = (await ReadGroupsAsync(queryable, reportId, items.Select(i => i.GroupId).Distinct().ToArray(), cancellationToken).ConfigureAwait(false))
            .ToDictionary(g => g.GroupId);
        foreach (var list in lists)
        {
            list.GroupIds = itemsByList.GetValueOrDefault(list.GroupListId) ?? [];
            list.Groups = list.GroupIds.Where(groups.ContainsKey).Select(id => groups[id]).ToArray();
        }

        return lists;
    }

    public async Task<ReportFolder[]> ReadFoldersAsync(IDatabaseQueryable queryable, int reportId, CancellationToken cancellationToken) =>
        await queryable.QueryAsync(_provider.GetFoldersSql(null), [DbQueryParameter.Create("ReportId", reportId)], ReadFolder, cancellationToken)
            .ConfigureAwait(false);

    public static ReportTimeline ReadTimeline(DbDataReader r) => new()
    {
        ReportId = Convert.ToInt32(r.GetValue(0)),
        TimelineKey = r.GetString(1),
        PublishKey = r.GetString(2),
        Name = GetString(r, 3),
        SchemaName = r.GetString(4),
        SchemaVersion = GetString(r, 5),
        BaseSchemaName = GetString(r, 6),
        BaseSchemaVersion = GetString(r, 7),
        OwnerId = Convert.ToInt32(r.GetValue(8)),
        EnvironmentId = r.GetString(9),
        Other = ReadOther(GetString(r, 10)),
    };

    private static ReportFolder ReadFolder(DbDataReader r) => new()
    {
        FolderId = Convert.ToInt32(r.GetValue(0)),
        Key = GetString(r, 1),
        Name = GetString(r, 2),
        Color = GetString(r, 3),
        SourceId = GetString(r, 4),
        CurrentChangeSequence = r.IsDBNull(5) ? null : Convert.ToInt64(r.GetValue(5)),
        CurrentChangeRandomValue = r.IsDBNull(6) ? null : Convert.ToInt32(r.GetValue(6)),
        Other = ReadOther(GetString(r, 7)),
    };

    private static ReportGroup ReadGroup(DbDataReader r) => new()
    {
        GroupId = Convert.ToInt32(r.GetValue(0)),
        ReportGroupType = Convert.ToByte(r.GetValue(1)),
        KeyHash = r.GetString(2),
        Key = r.GetString(3),
        Name = GetString(r, 4),
        Color = GetString(r, 5),
        SkipColor = !r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6)),
        Icon16 = r.IsDBNull(7) ? null : (byte[])r.GetValue(7),
        Icon32 = r.IsDBNull(8) ? null : (byte[])r.GetValue(8),
        FolderId = r.IsDBNull(9) ? null : Convert.ToInt32(r.GetValue(9)),
        GroupType = GetString(r, 10),
        IsBillable = !r.IsDBNull(11) && Convert.ToBoolean(r.GetValue(11)),
        CommonId = r.IsDBNull(12) ? null : Convert.ToInt32(r.GetValue(12)),
        SourceId = GetString(r, 13),
        CurrentChangeSequence = r.IsDBNull(14) ? null : Convert.ToInt64(r.GetValue(14)),
        CurrentChangeRandomValue = r.IsDBNull(15) ? null : Convert.ToInt32(r.GetValue(15)),
        Other = ReadOther(GetString(r, 16)),
    };

    private static ReportGroupList ReadGroupList(DbDataReader r) => new()
    {
        GroupListId = Convert.ToInt32(r.GetValue(0)),
        ReportGroupType = Convert.ToByte(r.GetValue(1)),
        KeyHash = r.GetString(2),
        Key = r.GetString(3),
        Name = GetString(r, 4),
        Color = GetString(r, 5),
        IsBillable = !r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6)),
        CommonId = r.IsDBNull(7) ? null : Convert.ToInt32(r.GetValue(7)),
        SourceId = GetString(r, 8),
        CurrentChangeSequence = r.IsDBNull(9) ? null : Convert.ToInt64(r.GetValue(9)),
        CurrentChangeRandomValue = r.IsDBNull(10) ? null : Convert.ToInt32(r.GetValue(10)),
        Other = ReadOther(GetString(r, 11)),
    };

    public static string? GetString(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i));

    public static Dictionary<string, object?>? ReadOther(string? json) =>
        string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Dictionary<string, object?>>(json);

    public static string? WriteOther(IReadOnlyDictionary<string, object?>? other) =>
        other == null || other.Count == 0 ? null : JsonConvert.SerializeObject(other);
}
