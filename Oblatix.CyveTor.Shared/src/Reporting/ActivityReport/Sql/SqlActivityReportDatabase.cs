using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.DatabaseRegistry;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.CategoryReporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.EnvironmentReporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.TeamReporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.UserReporting.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

/// <summary>
/// The activity reports in a SQL database. A timeline's report is (re)made from the timeline's
/// entities as a whole (ReplaceReportAsync); reads go through the SQL of the database kind.
/// </summary>
public class SqlActivityReportDatabase : IActivityReportDatabase, IDocumentDatabase
{
    private static readonly SemaphoreSlim WriteLock = new(1, 1);

    private readonly ISqlActivityReportDatabaseProvider _provider;
    private readonly ISqlEntityReportDatabaseProvider _entityProvider;
    private readonly SqlEnvironmentReportDatabaseProvider _environmentProvider;
    private readonly SqlReportingDatabase _reportingDatabase;
    private readonly SqlEntityReportCache _entityReportCache;
    private readonly SqlActivityReportCache _activityReportCache;
    private readonly IObserver<ReportDeleted> _reportDeletedObserver;
    private readonly ILogger<SqlActivityReportDatabase> _logger;
    private readonly SqlEntityReportDatabase _entityReportDatabase;
    private readonly string _tablePrefix;

    public SqlActivityReportDatabase(
        ISqlDatabaseProvider databaseProvider,
        ISqlActivityReportDatabaseProvider provider,
        ISqlEntityReportDatabaseProvider entityProvider,
        SqlEnvironmentReportDatabaseProvider environmentProvider,
        SqlUserReportDatabaseProvider userProvider,
        SqlTeamReportDatabaseProvider teamProvider,
        SqlCategoryReportDatabaseProvider categoryProvider,
        IDatabaseRegistryTable registryTable,
        ISqlSequence sequence,
        SqlReportingDatabase reportingDatabase,
        SqlDocumentDatabase documentDatabase,
        SqlEntityReportCache entityReportCache,
        SqlActivityReportCache activityReportCache,
        Lazy<CommonReportingQueries> commonReportingQueries,
        ITenantAccessor tenantAccessor,
        IObserver<ReportDeleted> reportDeletedObserver,
        ILogger<SqlActivityReportDatabase> logger,
        ILogger<SqlEntityReportDatabase> entityLogger)
    {
        _provider = provider;
        _entityProvider = entityProvider;
        _environmentProvider = environmentProvider;
        _reportingDatabase = reportingDatabase;
        _entityReportCache = entityReportCache;
        _activityReportCache = activityReportCache;
        _reportDeletedObserver = reportDeletedObserver;
        _logger = logger;
        _entityReportDatabase = new SqlEntityReportDatabase(entityProvider, reportingDatabase, entityReportCache, entityLogger);
        _tablePrefix = provider.ActivityTable.Name[..^"Activity".Length];
    }

    public IEntityReportDatabase EntityReportDatabase => _entityReportDatabase;

    void IDocumentDatabase.Configure()
    {
    }

    private string ReportColumns => "ReportId, TimelineKey, PublishKey, SchemaName, SubscriptionSequence, SubscriptionRandomValue, UpdatedUtcTime";

    private static Report ReadReport(DbDataReader r) => new()
    {
        ReportId = Convert.ToInt32(r.GetValue(0)),
        TimelineKey = r.GetString(1),
        PublishKey = r.GetString(2),
        SchemaName = r.GetString(3),
        SubscriptionPosition = new RandomSequence(Convert.ToInt32(r.GetValue(4)), Convert.ToInt32(r.GetValue(5))),
        UpdatedUtcTime = r.IsDBNull(6) ? default : DateTime.SpecifyKind(r.GetDateTime(6), DateTimeKind.Utc),
    };

    public async Task<Report?> GetReportAsync(string publishKey, CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync($"select {ReportColumns} from {_tablePrefix}Timeline where PublishKey = @PublishKey",
            [DbQueryParameter.Create("PublishKey", publishKey)], ReadReport, cancellationToken).ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    public async Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryAsync($"select {ReportColumns} from {_tablePrefix}Timeline", null, ReadReport, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<string> GetLatestReportsAsync(int count, CancellationToken cancellationToken)
    {
        var reports = await GetReportsAsync(cancellationToken).ConfigureAwait(false);
        return string.Join("; ", reports
            .OrderByDescending(r => r.UpdatedUtcTime)
            .Take(count)
            .Select(r => $"{r.SchemaName} {r.SubscriptionPosition.Format()} {r.UpdatedUtcTime:yyyy-MM-dd HH:mm:ss}"));
    }

    public async Task DeleteReportAsync(string publishKey, CancellationToken cancellationToken)
    {
        await WriteLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var transaction = await _reportingDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
            var report = (await transaction.QueryAsync($"select {ReportColumns} from {_tablePrefix}Timeline where PublishKey = @PublishKey",
                [DbQueryParameter.Create("PublishKey", publishKey)], ReadReport, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            if (report == null)
                return;

            await DeleteReportRowsAsync(transaction, report.ReportId, cancellationToken).ConfigureAwait(false);
            await transaction.ExecuteNonQueryAsync($"delete from {_tablePrefix}Timeline where ReportId = @ReportId",
                [DbQueryParameter.Create("ReportId", report.ReportId)], cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _entityReportCache.Remove(report.TimelineKey, report.PublishKey);
            _reportDeletedObserver.OnNext(new ReportDeleted(report.ReportId, report.PublishKey));
        }
        finally
        {
            WriteLock.Release();
        }
    }

    /// <summary>
    /// Makes the report of a timeline anew from its current entities (the snapshot of its change
    /// log), and records the change it is up to.
    /// </summary>
    public async Task<Report> ReplaceReportAsync(Timeline timeline, IReadOnlyDictionary<int, Change> snapshot, RandomSequence? position,
        CancellationToken cancellationToken, IReadOnlyDictionary<(string EntityType, int EntityId), string>? sourceIds = null)
    {
        await WriteLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var transaction = await _reportingDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
            var builder = new ReportBuilder(timeline, snapshot, _tablePrefix, sourceIds);

            var existing = (await transaction.QueryAsync($"select {ReportColumns} from {_tablePrefix}Timeline where PublishKey = @PublishKey",
                [DbQueryParameter.Create("PublishKey", timeline.PublishKey)], ReadReport, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            int reportId;
            if (existing != null)
            {
                reportId = existing.ReportId;
                await DeleteReportRowsAsync(transaction, reportId, cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteNonQueryAsync(_entityProvider.UpdateTimelineSql(), builder.TimelineParameters(reportId), cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                reportId = Convert.ToInt32(await transaction.ExecuteScalarAsync($"select coalesce(max(ReportId), 0) + 1 from {_tablePrefix}Timeline", null,
                    cancellationToken).ConfigureAwait(false));
                await transaction.ExecuteNonQueryAsync(_entityProvider.CreateTimelineSql(), builder.TimelineParameters(reportId), cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var folder in builder.Folders)
            {
                await transaction.ExecuteNonQueryAsync(_entityProvider.CreateFolderSql(), builder.FolderParameters(reportId, folder), cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var group in builder.Groups)
            {
                group.CommonId = await EnsureCommonGroupAsync(transaction, group, group.ReportGroupType, cancellationToken).ConfigureAwait(false);
                foreach (var extraType in builder.ExtraTimeTypes(group))
                    builder.ExtraCommonIds[(group.GroupId, extraType)] = await EnsureCommonGroupAsync(transaction, group, extraType, cancellationToken).ConfigureAwait(false);
            }

            await transaction.InsertRowsAsync(_entityProvider.GroupTable, builder.Groups.Select(g => builder.GroupRow(reportId, g)).ToArray(), cancellationToken)
                .ConfigureAwait(false);

            foreach (var groupList in builder.GroupLists)
            {
                groupList.CommonId = await EnsureCommonGroupListAsync(transaction, groupList, cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteNonQueryAsync(_entityProvider.CreateGroupListSql(), builder.GroupListParameters(reportId, groupList),
                    cancellationToken).ConfigureAwait(false);
                for (var i = 0; i < groupList.GroupIds.Length; i++)
                {
                    await transaction.ExecuteNonQueryAsync(_entityProvider.CreateGroupListItemSql(),
                    [
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("GroupListId", groupList.GroupListId),
                        DbQueryParameter.Create("GroupId", groupList.GroupIds[i]),
                        DbQueryParameter.Create("DisplayOrder", i),
                    ], cancellationToken).ConfigureAwait(false);
                }
            }

            var activities = builder.CreateActivities(reportId);
            await transaction.InsertRowsAsync(_provider.ActivityTable, activities.Select(builder.ActivityRow).ToArray(), cancellationToken)
                .ConfigureAwait(false);
            await transaction.InsertRowsAsync(_provider.ActivityTimeTableByHour(),
                activities.SelectMany(a => ActivityHours.GetHours(a.StartTime.DateTime, a.EndTime.DateTime).Select(h => DbRow.Create(reportId, h, a.ActivityId)))
                    .ToArray(), cancellationToken).ConfigureAwait(false);

            foreach (var ((reportGroupType, rule), rows) in builder.CreateGroupTimeRows(reportId, activities))
            {
                await transaction.InsertRowsAsync(_provider.GroupTimeTable(rule, reportGroupType), rows, cancellationToken).ConfigureAwait(false);
            }

            var summary = builder.CreateSummaryRow(reportId, activities);
            if (summary != null)
                await transaction.InsertRowsAsync(_provider.TimelineSummaryTable, [summary], cancellationToken).ConfigureAwait(false);

            var subscription = position ?? RandomSequence.Zero;
            var updatedUtcTime = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            await transaction.ExecuteNonQueryAsync(
                $"update {_tablePrefix}Timeline set SubscriptionSequence = @SubscriptionSequence, SubscriptionRandomValue = @SubscriptionRandomValue, " +
                "UpdatedUtcTime = @UpdatedUtcTime where ReportId = @ReportId",
            [
                DbQueryParameter.Create("SubscriptionSequence", subscription.Sequence),
                DbQueryParameter.Create("SubscriptionRandomValue", subscription.RandomValue),
                DbQueryParameter.Create("UpdatedUtcTime", updatedUtcTime),
                DbQueryParameter.Create("ReportId", reportId),
            ], cancellationToken).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _entityReportCache.Set(timeline.TimelineKey, timeline.PublishKey, reportId);
            _logger.LogDebug("Report {ReportId} of timeline {TimelineKey} made with {ActivityCount} activities up to change {Position}",
                reportId, timeline.TimelineKey, activities.Length, subscription.Format());

            return new Report
            {
                ReportId = reportId,
                TimelineKey = timeline.TimelineKey,
                PublishKey = timeline.PublishKey,
                SchemaName = timeline.Schema.Type.Name,
                SubscriptionPosition = subscription,
                UpdatedUtcTime = DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Utc),
            };
        }
        finally
        {
            WriteLock.Release();
        }
    }

    private async Task DeleteReportRowsAsync(IDatabaseQueryable queryable, int reportId, CancellationToken cancellationToken)
    {
        var parameters = new[] { DbQueryParameter.Create("ReportId", reportId) };
        var tables = new List<string>
        {
            _provider.ActivityTable.Name,
            _provider.ActivityTimeTableByHour().Name,
            _provider.TimelineSummaryTable.Name,
            _tablePrefix + "GroupListItem",
            _tablePrefix + "GroupList",
            _entityProvider.GroupTable.Name,
            _tablePrefix + "Folder",
        };
        foreach (var type in ActivityReportTables.GroupTimeTableNames.Keys)
        {
            foreach (var rule in ActivityReportTimeTableRule.All)
                tables.Add(_provider.GroupTimeTable(rule, (byte)type).Name);
        }

        foreach (var table in tables)
        {
            await queryable.ExecuteNonQueryAsync($"delete from {table} where ReportId = @ReportId", parameters, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<int> EnsureCommonGroupAsync(IDatabaseQueryable queryable, ReportGroup group, byte reportGroupType, CancellationToken cancellationToken)
    {
        if (_activityReportCache.TryGetCommonGroupId(reportGroupType, group.KeyHash, out var cached))
            return cached;

        var rows = await queryable.QueryAsync(_provider.GetCommonGroupIdsSql(["KeyHash0"]),
            [DbQueryParameter.Create("ReportGroupType", (short)reportGroupType), DbQueryParameter.Create("KeyHash0", group.KeyHash)],
            r => Convert.ToInt32(r.GetValue(0)), cancellationToken).ConfigureAwait(false);
        int commonId;
        if (rows.Length > 0)
        {
            commonId = rows[0];
            await queryable.ExecuteNonQueryAsync(_provider.UpdateCommonGroupSql(null, group.Icon16 != null, group.Icon32 != null),
                CommonGroupParameters(commonId, group, reportGroupType), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            commonId = Convert.ToInt32(await queryable.ExecuteScalarAsync($"select coalesce(max(CommonId), 0) + 1 from {_provider.CommonGroupTable.Name}",
                null, cancellationToken).ConfigureAwait(false));
            await queryable.InsertRowsAsync(_provider.CommonGroupTable,
            [
                DbRow.Create(commonId, (int)reportGroupType, group.KeyHash, group.Key, ReportHelper.CreateUpperKey(group.Key), group.Name, group.Color,
                    group.GroupType, group.Icon16, group.Icon32, group.IsBillable)
            ], cancellationToken).ConfigureAwait(false);
        }

        _activityReportCache.SetCommonGroupId(reportGroupType, group.KeyHash, commonId);
        return commonId;
    }

    private static DbQueryParameter[] CommonGroupParameters(int commonId, ReportGroup group, byte reportGroupType) =>
    [
        DbQueryParameter.Create("CommonId", commonId),
        DbQueryParameter.Create("ReportGroupType", (short)reportGroupType),
        DbQueryParameter.Create("KeyHash", group.KeyHash),
        DbQueryParameter.Create("GroupType", group.GroupType),
        DbQueryParameter.Create("Key", group.Key),
        DbQueryParameter.Create("Name", group.Name),
        DbQueryParameter.Create("Color", group.Color),
        DbQueryParameter.Create("Icon16", group.Icon16),
        DbQueryParameter.Create("Icon32", group.Icon32),
        DbQueryParameter.Create("IsBillable", group.IsBillable),
        DbQueryParameter.Create("UpperKey", ReportHelper.CreateUpperKey(group.Key)),
    ];

    private async Task<int> EnsureCommonGroupListAsync(IDatabaseQueryable queryable, ReportGroupList groupList, CancellationToken cancellationToken)
    {
        if (_activityReportCache.TryGetCommonGroupListId(groupList.ReportGroupType, groupList.KeyHash, out var cached))
            return cached;

        var rows = await queryable.QueryAsync(_provider.GetCommonGroupListIdsSql(["KeyHash0"]),
            [DbQueryParameter.Create("ReportGroupType", (short)groupList.ReportGroupType), DbQueryParameter.Create("KeyHash0", groupList.KeyHash)],
            r => Convert.ToInt32(r.GetValue(0)), cancellationToken).ConfigureAwait(false);
        int commonId;
        if (rows.Length > 0)
        {
            commonId = rows[0];
            await queryable.ExecuteNonQueryAsync(_provider.UpdateCommonGroupListSql(),
            [
                DbQueryParameter.Create("CommonId", commonId),
                DbQueryParameter.Create("ReportGroupType", (short)groupList.ReportGroupType),
                DbQueryParameter.Create("KeyHash", groupList.KeyHash),
                DbQueryParameter.Create("Key", groupList.Key),
                DbQueryParameter.Create("Name", groupList.Name),
                DbQueryParameter.Create("Color", groupList.Color),
                DbQueryParameter.Create("IsBillable", groupList.IsBillable),
                DbQueryParameter.Create("UpperKey", ReportHelper.CreateUpperKey(groupList.Key)),
            ], cancellationToken).ConfigureAwait(false);
        }
        else
        {
            commonId = Convert.ToInt32(await queryable.ExecuteScalarAsync($"select coalesce(max(CommonId), 0) + 1 from {_provider.CommonGroupListTable.Name}",
                null, cancellationToken).ConfigureAwait(false));
            await queryable.InsertRowsAsync(_provider.CommonGroupListTable,
            [
                DbRow.Create(commonId, (int)groupList.ReportGroupType, groupList.KeyHash, groupList.Key, ReportHelper.CreateUpperKey(groupList.Key),
                    groupList.Name, groupList.Color, groupList.IsBillable)
            ], cancellationToken).ConfigureAwait(false);
        }

        _activityReportCache.SetCommonGroupListId(groupList.ReportGroupType, groupList.KeyHash, commonId);
        return commonId;
    }

    // ---- Reads -------------------------------------------------------------------------------

    private async Task<Dictionary<int, ReportTimeline>> GetTimelinesByReportIdAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        var timelines = await queryable.QueryAsync(_entityProvider.GetTimelinesSql(), null, SqlEntityReportDatabase.ReadTimeline, cancellationToken)
            .ConfigureAwait(false);
        return timelines.ToDictionary(t => t.ReportId);
    }

    private const string ActivityColumns =
        "ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, " +
        "EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other";

    private static ActivityReportActivity ReadActivity(DbDataReader r) => new()
    {
        ReportId = Convert.ToInt32(r.GetValue(0)),
        ActivityId = Convert.ToInt32(r.GetValue(1)),
        Name = SqlEntityReportDatabase.GetString(r, 2),
        GroupId = r.IsDBNull(3) ? null : Convert.ToInt32(r.GetValue(3)),
        CommonGroupId = r.IsDBNull(4) ? null : Convert.ToInt32(r.GetValue(4)),
        GroupListId = r.IsDBNull(5) ? null : Convert.ToInt32(r.GetValue(5)),
        CommonGroupListId = r.IsDBNull(6) ? null : Convert.ToInt32(r.GetValue(6)),
        IsActive = r.IsDBNull(7) ? null : Convert.ToBoolean(r.GetValue(7)),
        IsBillable = !r.IsDBNull(8) && Convert.ToBoolean(r.GetValue(8)),
        StartTime = ActivityReportActivity.ToOffsetTime(r.GetDateTime(9), r.GetDateTime(10)),
        EndTime = ActivityReportActivity.ToOffsetTime(r.GetDateTime(11), r.GetDateTime(12)),
        Notes = SqlEntityReportDatabase.GetString(r, 13),
        RelatedActivityId = r.IsDBNull(14) ? null : Convert.ToInt32(r.GetValue(14)),
        SourceId = SqlEntityReportDatabase.GetString(r, 15),
        CurrentChangeSequence = r.IsDBNull(16) ? null : Convert.ToInt64(r.GetValue(16)),
        CurrentChangeRandomValue = r.IsDBNull(17) ? null : Convert.ToInt32(r.GetValue(17)),
        // Read as empty when the activity has no other values: the workplace reader looks into it.
        Other = SqlEntityReportDatabase.ReadOther(SqlEntityReportDatabase.GetString(r, 18)) ?? new(),
    };

    public async IAsyncEnumerable<ActivityReportActivity> GetActivitiesAsync(GetActivitiesQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var timelines = await GetTimelinesByReportIdAsync(connection, cancellationToken).ConfigureAwait(false);

        ActivityReportActivity[] activities;
        switch (query)
        {
            case GetActivitiesQuery.General general:
            {
                var keys = general.TimelineKeys.ToHashSet();
                var reportIds = timelines.Values.Where(t => keys.Contains(t.TimelineKey)).Select(t => t.ReportId).ToArray();
                if (reportIds.Length == 0)
                    yield break;

                var parameters = ReportIdParameters(reportIds, out var names);
                var from = general.FromTime != null ? Local(general.FromTime.Value) : (DateTime?)null;
                var to = general.ToTime != null ? Local(general.ToTime.Value) : (DateTime?)null;
                if (from != null)
                {
                    parameters.Add(DbQueryParameter.Create("FromTime", from.Value));
                    parameters.Add(DbQueryParameter.Create("FromHour", TruncateToHour(from.Value)));
                }
                if (to != null)
                {
                    parameters.Add(DbQueryParameter.Create("ToTime", to.Value));
                    parameters.Add(DbQueryParameter.Create("ToHour", TruncateToHour(to.Value)));
                }

                activities = (await connection.QueryAsync(_provider.GetActivitiesSql(names, from, to, general.Order), parameters, ReadActivity,
                        cancellationToken).ConfigureAwait(false))
                    .Where(a => (from == null || a.EndTime.DateTime > from) && (to == null || a.StartTime.DateTime < to))
                    .ToArray();
                activities = Order(activities, general.Order);
                break;
            }
            case GetActivitiesQuery.ByActivityId byId:
            {
                var reportId = timelines.Values.FirstOrDefault(t => t.TimelineKey == byId.TimelineKey)?.ReportId;
                if (reportId == null || byId.ActivityIds.Count == 0)
                    yield break;
                var names = byId.ActivityIds.Select((_, i) => "ActivityId" + i).ToArray();
                var parameters = byId.ActivityIds.Select((id, i) => DbQueryParameter.Create(names[i], id)).Append(DbQueryParameter.Create("ReportId", reportId.Value));
                activities = await connection.QueryAsync(_provider.GetActivitiesByIdsSql(names), parameters, ReadActivity, cancellationToken).ConfigureAwait(false);
                break;
            }
            case GetActivitiesQuery.LastCreated lastCreated:
            {
                var reportId = timelines.Values.FirstOrDefault(t => t.TimelineKey == lastCreated.TimelineKey)?.ReportId;
                if (reportId == null)
                    yield break;
                activities = await connection.QueryAsync(_provider.GetLastCreatedActivitiesSql(),
                    [DbQueryParameter.Create("ReportId", reportId.Value), DbQueryParameter.Create("ActivityCount", lastCreated.Count)],
                    ReadActivity, cancellationToken).ConfigureAwait(false);
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(query), query, null);
        }

        await FillAsync(connection, activities, timelines, cancellationToken).ConfigureAwait(false);
        foreach (var activity in activities)
            yield return activity;
    }

    public async Task<ActivityUpdateResult> GetUpdatesAsync(GetUpdatesQuery query, int maxCount, CancellationToken cancellationToken)
    {
        var result = new ActivityUpdateResult { LastChangeId = query.UpdatedUntilChangeId };
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var timelines = await GetTimelinesByReportIdAsync(connection, cancellationToken).ConfigureAwait(false);
        var timeline = timelines.Values.FirstOrDefault(t => t.TimelineKey == query.TimelineKey);
        if (timeline == null)
            return result;

        var sql = $"select {ActivityColumns} from {_tablePrefix}Activity where ReportId = @ReportId and CurrentChangeSequence > @After";
        var parameters = new List<DbQueryParameter>
        {
            DbQueryParameter.Create("ReportId", timeline.ReportId),
            DbQueryParameter.Create("After", (long)(query.UpdatedAfterChangeId?.Sequence ?? 0)),
        };
        if (query.UpdatedUntilChangeId != null)
        {
            sql += " and CurrentChangeSequence <= @Until";
            parameters.Add(DbQueryParameter.Create("Until", (long)query.UpdatedUntilChangeId.Sequence));
        }
        if (query.ToTime != null)
        {
            sql += " and StartLocalTime < @ToTime";
            parameters.Add(DbQueryParameter.Create("ToTime", Local(query.ToTime.Value)));
        }
        if (query.FromTime != null)
        {
            sql += " and EndLocalTime > @FromTime";
            parameters.Add(DbQueryParameter.Create("FromTime", Local(query.FromTime.Value)));
        }
        sql += " order by CurrentChangeSequence, ActivityId";

        var activities = (await connection.QueryAsync(sql, parameters, ReadActivity, cancellationToken).ConfigureAwait(false)).Take(maxCount).ToArray();
        await FillAsync(connection, activities, timelines, cancellationToken).ConfigureAwait(false);
        foreach (var activity in activities)
        {
            result.CreatedOrUpdatedActivities[activity.ActivityId] = activity;
            if (activity.Group != null)
                result.CreatedOrUpdatedGroups[activity.Group.GroupId] = activity.Group;
            if (activity.GroupList != null)
            {
                result.CreatedOrUpdatedGroupLists[activity.GroupList.GroupListId] = activity.GroupList;
                foreach (var group in activity.GroupList.Groups)
                    result.CreatedOrUpdatedGroups[group.GroupId] = group;
            }
        }

        return result;
    }

    private async Task FillAsync(IDatabaseQueryable queryable, ActivityReportActivity[] activities, Dictionary<int, ReportTimeline> timelines,
        CancellationToken cancellationToken)
    {
        foreach (var byReport in activities.GroupBy(a => a.ReportId))
        {
            var reportId = byReport.Key;
            var groupIds = byReport.Where(a => a.GroupId != null).Select(a => a.GroupId!.Value).Distinct().ToArray();
            var groupListIds = byReport.Where(a => a.GroupListId != null).Select(a => a.GroupListId!.Value).Distinct().ToArray();
            var groups = groupIds.Length == 0
                ? new Dictionary<int, ReportGroup>()
                : (await _entityReportDatabase.ReadGroupsAsync(queryable, reportId, groupIds, cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.GroupId);
            var groupLists = groupListIds.Length == 0
                ? new Dictionary<int, ReportGroupList>()
                : (await _entityReportDatabase.ReadGroupListsAsync(queryable, reportId, groupListIds, null, cancellationToken).ConfigureAwait(false))
                    .ToDictionary(g => g.GroupListId);
            var timeline = timelines.GetValueOrDefault(reportId) ?? new ReportTimeline { ReportId = reportId };

            foreach (var activity in byReport)
            {
                activity.Timeline = timeline;
                activity.Group = activity.GroupId != null ? groups.GetValueOrDefault(activity.GroupId.Value) : null;
                activity.GroupList = activity.GroupListId != null ? groupLists.GetValueOrDefault(activity.GroupListId.Value) : null;
            }
        }
    }

    private static ActivityReportActivity[] Order(ActivityReportActivity[] activities, EnumerateActivitiesOrder? order)
    {
        if (order == null)
            return activities.OrderBy(a => a.StartTime.DateTime).ThenBy(a => a.ActivityId).ToArray();

        Func<ActivityReportActivity, DateTime> key = order.Field == EnumerateActivitiesOrderField.StartTime ? a => a.StartTime.DateTime : a => a.EndTime.DateTime;
        return order.Direction == EnumerateActivitiesOrderDirection.Ascending
            ? activities.OrderBy(key).ThenBy(a => a.ActivityId).ToArray()
            : activities.OrderByDescending(key).ThenByDescending(a => a.ActivityId).ToArray();
    }

    public async IAsyncEnumerable<ActivityTime> GetActivityTimesAsync(string[] publishKeys, DateTime? fromTime, DateTime? toTime,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (reportIds, publishKeyByReportId) = await GetReportIdsAsync(connection, publishKeys, cancellationToken).ConfigureAwait(false);
        if (reportIds.Length == 0)
            yield break;

        var parameters = ReportIdParameters(reportIds, out var names);
        var from = fromTime != null ? Local(fromTime.Value) : (DateTime?)null;
        var to = toTime != null ? Local(toTime.Value) : (DateTime?)null;
        if (from != null)
        {
            parameters.Add(DbQueryParameter.Create("FromTime", from.Value));
            parameters.Add(DbQueryParameter.Create("FromHour", TruncateToHour(from.Value)));
        }
        if (to != null)
        {
            parameters.Add(DbQueryParameter.Create("ToTime", to.Value));
            parameters.Add(DbQueryParameter.Create("ToHour", TruncateToHour(to.Value)));
        }

        var rows = await connection.QueryAsync(_provider.GetActivityTimesSql(names, from, to), parameters, r => new ActivityTime(
            publishKeyByReportId[Convert.ToInt32(r.GetValue(0))],
            r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1)),
            r.IsDBNull(2) ? null : Convert.ToInt32(r.GetValue(2)),
            r.IsDBNull(3) || Convert.ToBoolean(r.GetValue(3)),
            ActivityReportActivity.ToOffsetTime(r.GetDateTime(4), r.GetDateTime(5)),
            ActivityReportActivity.ToOffsetTime(r.GetDateTime(6), r.GetDateTime(7))), cancellationToken).ConfigureAwait(false);

        foreach (var row in rows.Where(r => (from == null || r.EndTime.DateTime > from) && (to == null || r.StartTime.DateTime < to)))
            yield return row;
    }

    public async IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] publishKeys,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (reportIds, publishKeyByReportId) = await GetReportIdsAsync(connection, publishKeys, cancellationToken).ConfigureAwait(false);
        if (reportIds.Length == 0)
            yield break;

        var parameters = ReportIdParameters(reportIds, out var names);
        var rows = await connection.QueryAsync(_provider.GetFirstLastActivitiesSql(names, false), parameters,
            r => r.IsDBNull(1) || r.IsDBNull(2)
                ? null
                : new TimelineActivitySummary(publishKeyByReportId[Convert.ToInt32(r.GetValue(0))], r.GetDateTime(1), r.GetDateTime(2)),
            cancellationToken).ConfigureAwait(false);
        foreach (var row in rows.Where(r => r != null))
            yield return row!;
    }

    public Task<CommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, string[] keys, CancellationToken cancellationToken)
    {
        var hashes = keys.Select(ReportHelper.CreateKeyHash).Distinct().ToArray();
        return hashes.Length == 0
            ? Task.FromResult(Array.Empty<CommonGroup>())
            : QueryAsync(_provider.GetGroupReportCommonGroupsSql(hashes, (byte)groupType), null, ReadCommonGroup, cancellationToken);
    }

    public Task<CommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
    {
        var ids = commonIds.Distinct().ToArray();
        return ids.Length == 0
            ? Task.FromResult(Array.Empty<CommonGroup>())
            : QueryAsync(_provider.GetGroupReportCommonGroupsSql(ids), null, ReadCommonGroup, cancellationToken);
    }

    public Task<CommonGroup[]> GetUserCommonGroupsAsync(int userId, IEnumerable<int> commonIds, CancellationToken cancellationToken)
    {
        var ids = commonIds.Distinct().ToArray();
        return ids.Length == 0
            ? Task.FromResult(Array.Empty<CommonGroup>())
            : QueryAsync(_provider.GetGroupReportUserCommonGroupsSql(ids), [DbQueryParameter.Create("UserId", userId)], ReadCommonGroup, cancellationToken);
    }

    private static CommonGroup ReadCommonGroup(DbDataReader r) => new()
    {
        CommonId = Convert.ToInt32(r.GetValue(0)),
        ReportGroupType = (ReportGroupType)Convert.ToByte(r.GetValue(1)),
        KeyHash = r.GetString(2),
        GroupType = SqlEntityReportDatabase.GetString(r, 3),
        Key = r.GetString(4),
        Name = SqlEntityReportDatabase.GetString(r, 5),
        Color = SqlEntityReportDatabase.GetString(r, 6),
        Icon16 = r.IsDBNull(7) ? null : (byte[])r.GetValue(7),
        Icon32 = r.IsDBNull(8) ? null : (byte[])r.GetValue(8),
        IsBillable = !r.IsDBNull(9) && Convert.ToBoolean(r.GetValue(9)),
    };

    private static CommonGroupList ReadCommonGroupList(DbDataReader r) => new()
    {
        CommonId = Convert.ToInt32(r.GetValue(0)),
        ReportGroupType = (ReportGroupType)Convert.ToByte(r.GetValue(1)),
        KeyHash = r.GetString(2),
        Key = r.GetString(3),
        Name = SqlEntityReportDatabase.GetString(r, 4),
        Color = SqlEntityReportDatabase.GetString(r, 5),
        IsBillable = !r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6)),
    };

    public Task<CommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType groupType, string startTags, CancellationToken cancellationToken)
    {
        var start = (startTags ?? string.Empty).ToUpperInvariant().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        return QueryAsync(_provider.GetCommonGroupListSql(["KeyStart0"]),
            [DbQueryParameter.Create("ReportGroupType", (short)groupType), DbQueryParameter.Create("KeyStart0", start + "%")],
            ReadCommonGroupList, cancellationToken);
    }

    public Task<CommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
    {
        var ids = commonIds.Distinct().ToArray();
        return ids.Length == 0
            ? Task.FromResult(Array.Empty<CommonGroupList>())
            : QueryAsync(_provider.GetCommonGroupListSql(ids), null, ReadCommonGroupList, cancellationToken);
    }

    public async Task<Dictionary<string, int>> GetCommonGroupIdsAsync(ReportGroupType groupType, IEnumerable<string> keyHashes, CancellationToken cancellationToken)
    {
        var hashes = keyHashes.Distinct().ToArray();
        if (hashes.Length == 0)
            return new();

        var names = hashes.Select((_, i) => "KeyHash" + i).ToArray();
        var parameters = hashes.Select((h, i) => DbQueryParameter.Create(names[i], h)).Append(DbQueryParameter.Create("ReportGroupType", (short)groupType));
        var sql = groupType == ReportGroupType.Tags ? _provider.GetCommonGroupListIdsSql(names) : _provider.GetCommonGroupIdsSql(names);
        var rows = await QueryAsync(sql, parameters, r => (CommonId: Convert.ToInt32(r.GetValue(0)), KeyHash: r.GetString(1)), cancellationToken)
            .ConfigureAwait(false);
        return rows.GroupBy(r => r.KeyHash).ToDictionary(g => g.Key, g => g.First().CommonId);
    }

    public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken)
    {
        var result = new Dictionary<ActivityReportCommonKey, int>();
        foreach (var byType in commonKeys.GroupBy(k => k.GroupType))
        {
            var idByKeyHash = await GetCommonGroupIdsAsync((ReportGroupType)byType.Key, byType.Select(k => k.GroupKeyHash), cancellationToken).ConfigureAwait(false);
            foreach (var key in byType.Distinct())
            {
                if (idByKeyHash.TryGetValue(key.GroupKeyHash, out var id))
                    result[key] = id;
            }
        }
        return result;
    }

    public async IAsyncEnumerable<ProductivityReportActivity> GetProductivityActivitiesAsync(GetProductivityActivitiesQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var timelines = await GetTimelinesByReportIdAsync(connection, cancellationToken).ConfigureAwait(false);
        var reportIds = timelines.Values.Where(t => query.TimelineKeys.Contains(t.TimelineKey)).Select(t => t.ReportId).ToArray();
        if (reportIds.Length == 0)
            yield break;

        var rows = await connection.QueryAsync(_provider.GetProductivityActivitiesSql(reportIds),
            [DbQueryParameter.Create("FromTime", Local(query.FromTime)), DbQueryParameter.Create("ToTime", Local(query.ToTime))],
            r => r.IsDBNull(0) ? null : new ProductivityReportActivity(Convert.ToInt32(r.GetValue(0)), r.GetDateTime(1), r.GetDateTime(2)),
            cancellationToken).ConfigureAwait(false);
        foreach (var row in rows.Where(r => r != null))
            yield return row!;
    }

    public async IAsyncEnumerable<ProductivityReportCommonGroup> GetProductivityCommonGroupsAsync(IReadOnlySet<int> commonGroupIds,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (commonGroupIds.Count == 0)
            yield break;
        var rows = await QueryAsync(_provider.GetProductivityCommonGroupsSql(commonGroupIds), null,
            r => new ProductivityReportCommonGroup(Convert.ToInt32(r.GetValue(0)), (ReportGroupType)Convert.ToByte(r.GetValue(1)), r.GetString(2)),
            cancellationToken).ConfigureAwait(false);
        foreach (var row in rows)
            yield return row;
    }

    public async IAsyncEnumerable<TimelineHourGroupTime> GetTotalSecondsByCommonGroupAndTimelineHourAsync(string[] publishKeys, int[]? commonIds,
        ReportGroupType groupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (reportIds, publishKeyByReportId) = await GetReportIdsAsync(connection, publishKeys, cancellationToken).ConfigureAwait(false);
        if (reportIds.Length == 0 || commonIds is { Length: 0 })
            yield break;

        var rows = await connection.QueryAsync(_provider.GetTotalSecondsByCommonGroupAndReportHourSql(reportIds, commonIds, (byte)groupType, hourQueryByTable),
            hourQueryByTable.GetParameters(),
            r => new TimelineHourGroupTime(publishKeyByReportId[Convert.ToInt32(r.GetValue(1))], Convert.ToInt32(r.GetValue(0)), r.GetDateTime(2),
                Convert.ToDouble(r.GetValue(3))),
            cancellationToken).ConfigureAwait(false);
        foreach (var row in rows)
            yield return row;
    }

    public async Task<(int CommonId, double TotalSeconds)[]> GetTopGroupsAsync(string[] publishKeys, ReportGroupType groupType, int? maxResultCount,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay,
        DayStartShift dayStartShift, string? filter, CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (reportIds, _) = await GetReportIdsAsync(connection, publishKeys, cancellationToken).ConfigureAwait(false);
        if (reportIds.Length == 0)
            return [];

        // Group lists have no CommonGroup row to match a name filter against, so they are filtered here.
        var sqlFilter = groupType == ReportGroupType.Tags ? null : filter;
        var rows = await connection.QueryAsync(
            _provider.GetTopGroupsSql(reportIds, (byte)groupType, string.IsNullOrEmpty(filter) ? maxResultCount : null, hourQueryByTable, daysOfWeek,
                hoursOfDay, dayStartShift, sqlFilter),
            hourQueryByTable.GetParameters(),
            r => (CommonId: Convert.ToInt32(r.GetValue(0)), TotalSeconds: r.IsDBNull(1) ? 0 : Convert.ToDouble(r.GetValue(1))),
            cancellationToken).ConfigureAwait(false);

        if (groupType == ReportGroupType.Tags && !string.IsNullOrEmpty(filter))
        {
            var names = (await GetCommonGroupListsAsync(rows.Select(r => r.CommonId), cancellationToken).ConfigureAwait(false))
                .Where(l => (l.Name ?? l.Key).Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.CommonId)
                .ToHashSet();
            rows = rows.Where(r => names.Contains(r.CommonId)).ToArray();
        }

        return maxResultCount != null ? rows.Take(maxResultCount.Value).ToArray() : rows;
    }

    public async Task<double> GetTotalSecondsAsync(string[] publishKeys, ReportGroupType groupType,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay,
        DayStartShift dayStartShift, CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (reportIds, _) = await GetReportIdsAsync(connection, publishKeys, cancellationToken).ConfigureAwait(false);
        if (reportIds.Length == 0)
            return 0;

        var total = await connection.ExecuteScalarAsync(
            _provider.GetTotalHoursSql(reportIds, (byte)groupType, hourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift),
            hourQueryByTable.GetParameters(), cancellationToken).ConfigureAwait(false);
        return total == null || total is DBNull ? 0 : Convert.ToDouble(total);
    }

    public async Task<Dictionary<string, double>> GetTotalSecondsByTimelineAsync(string[] publishKeys, int[]? commonIds, ReportGroupType groupType,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay,
        DayStartShift dayStartShift, CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (reportIds, publishKeyByReportId) = await GetReportIdsAsync(connection, publishKeys, cancellationToken).ConfigureAwait(false);
        if (reportIds.Length == 0 || commonIds is { Length: 0 })
            return new();

        var rows = await connection.QueryAsync(
            _provider.GetTotalSecondsByReportIdsSql(reportIds, commonIds, (byte)groupType, hourQueryByTable, daysOfWeek, hoursOfDay, dayStartShift),
            hourQueryByTable.GetParameters(),
            r => (ReportId: Convert.ToInt32(r.GetValue(0)), TotalSeconds: r.IsDBNull(1) ? 0 : Convert.ToDouble(r.GetValue(1))),
            cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(r => publishKeyByReportId[r.ReportId], r => r.TotalSeconds);
    }

    public async Task<(int CommonId, DateTime Date, double TotalSeconds)[]> GetTotalSecondsByDateAsync(string[] publishKeys, int[]? commonIds,
        ReportGroupType groupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime dateType,
        DayOfWeek firstDayOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var (reportIds, _) = await GetReportIdsAsync(connection, publishKeys, cancellationToken).ConfigureAwait(false);
        if (reportIds.Length == 0 || commonIds is { Length: 0 })
            return [];

        return await connection.QueryAsync(
            _provider.GetTotalSecondsByReportDaySql(reportIds, commonIds, (byte)groupType, hourQueryByTable, dateType, firstDayOfWeek, hoursOfDay,
                dayStartShift),
            hourQueryByTable.GetParameters(),
            r => (CommonId: Convert.ToInt32(r.GetValue(0)), Date: r.GetDateTime(1), TotalSeconds: r.IsDBNull(2) ? 0 : Convert.ToDouble(r.GetValue(2))),
            cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<TopGroup> GetAdminTopGroupsAsync(IReadOnlySet<ReportGroupType> groupTypes, string? filter, int? timelineOwnerId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (groupTypes.Count == 0)
            yield break;

        var parameters = new List<DbQueryParameter>();
        if (!string.IsNullOrEmpty(filter))
            parameters.Add(DbQueryParameter.Create("Filter", "%" + filter.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"));
        if (timelineOwnerId != null)
            parameters.Add(DbQueryParameter.Create("TimelineOwnerId", timelineOwnerId.Value));

        var rows = await QueryAsync(
            _provider.GetAdminTopGroupsSql(groupTypes.Select(t => (byte)t).ToHashSet(), !string.IsNullOrEmpty(filter), timelineOwnerId != null),
            parameters,
            r => new TopGroup(
                Convert.ToInt32(r.GetValue(0)),
                (ReportGroupType)Convert.ToByte(r.GetValue(1)),
                r.GetString(2),
                SqlEntityReportDatabase.GetString(r, 3),
                SqlEntityReportDatabase.GetString(r, 4),
                !r.IsDBNull(5) && Convert.ToBoolean(r.GetValue(5)),
                TimeSpanSeconds.FromSeconds(r.IsDBNull(6) ? 0 : Convert.ToInt64(r.GetValue(6)))),
            cancellationToken).ConfigureAwait(false);
        foreach (var row in rows)
            yield return row;
    }

    // ---- Helpers -----------------------------------------------------------------------------

    private async Task<T[]> QueryAsync<T>(string sql, IEnumerable<DbQueryParameter>? parameters, Func<DbDataReader, T> readRow,
        CancellationToken cancellationToken)
    {
        using var connection = await _reportingDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryAsync(sql, parameters, readRow, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(int[] ReportIds, Dictionary<int, string> PublishKeyByReportId)> GetReportIdsAsync(IDatabaseQueryable queryable,
        string[] publishKeys, CancellationToken cancellationToken)
    {
        var keys = publishKeys.ToHashSet();
        var timelines = await GetTimelinesByReportIdAsync(queryable, cancellationToken).ConfigureAwait(false);
        var map = timelines.Values.Where(t => keys.Contains(t.PublishKey)).ToDictionary(t => t.ReportId, t => t.PublishKey);
        return (map.Keys.ToArray(), map);
    }

    private static List<DbQueryParameter> ReportIdParameters(int[] reportIds, out string[] names)
    {
        var parameterNames = reportIds.Select((_, i) => "ReportId" + i).ToArray();
        names = parameterNames;
        return reportIds.Select((id, i) => DbQueryParameter.Create(parameterNames[i], id)).ToList();
    }

    private static DateTime Local(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Unspecified);

    private static DateTime TruncateToHour(DateTime value) => new(value.Year, value.Month, value.Day, value.Hour, 0, 0, DateTimeKind.Unspecified);
}
