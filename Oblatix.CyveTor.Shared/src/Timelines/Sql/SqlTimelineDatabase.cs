using System.Data;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Sequences;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;

namespace Oblatix.CyveTor.Shared.Timelines.Sql;

/// <summary>
/// The timeline store on a SQL database. Each timeline is one row of ChangeLog (its state as JSON
/// in State, and a version in Timestamp that every write checks and raises). Its changes are kept
/// in two tables of its own: each stored batch is one Content row (the changes as JSON) and one
/// Change row naming the batch's last change sequence. A third table maps legacy device source
/// ids to entities. Device environments are rows of TimelineEnvironment.
/// </summary>
public class SqlTimelineDatabase : ITimelineDatabase, IDocumentDatabase, ICacheThingsAsync
{
    private readonly ISqlDatabaseProvider _databaseProvider;
    private readonly ISqlTimelineDatabaseProvider _provider;
    private readonly ChangeLogCache _changeLogCache;

    public SqlTimelineDatabase(
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        ISqlDatabaseProvider databaseProvider,
        ISqlTimelineDatabaseProvider provider,
        SqlDocumentDatabase documentDatabase,
        ChangeLogCache changeLogCache,
        ISqlSequence sequence)
    {
        _databaseProvider = databaseProvider;
        _provider = provider;
        _changeLogCache = changeLogCache;
    }

    private ISqlDatabase Database => _databaseProvider.GetDatabase(_provider.ConnectionInfo);

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryAsync("select State, Timestamp from ChangeLog", null,
            r => TimelineState.DeserializeTimeline(r.GetString(0), r.GetInt64(1)), cancellationToken).ConfigureAwait(false);
    }

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var timelines = await connection.QueryAsync("select State, Timestamp from ChangeLog where ChangeLogKey = @ChangeLogKey",
            [DbQueryParameter.Create("ChangeLogKey", timelineKey)],
            r => TimelineState.DeserializeTimeline(r.GetString(0), r.GetInt64(1)), cancellationToken).ConfigureAwait(false);
        return timelines.SingleOrDefault();
    }

    public async Task CreateTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        var key = timeline.TimelineKey;
        using var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await transaction.ExecuteNonQueryAsync(_provider.CreateChangeLogSql(),
            [
                DbQueryParameter.Create("ChangeLogKey", key),
                DbQueryParameter.Create("State", TimelineState.SerializeTimeline(timeline)),
                DbQueryParameter.Create("Timestamp", timeline.StorageVersion),
            ], cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (_databaseProvider.GetExceptionType(ex) == SqlDatabaseExceptionType.UniqueConstraintViolation)
        {
            throw new DBConcurrencyException($"Timeline '{key}' already exists.", ex);
        }

        // Tables left behind by a timeline of the same key that was deleted are dropped first.
        foreach (var tableName in new[]
                 {
                     _provider.GetChangeLogChangeTableName(key), _provider.GetChangeLogContentTableName(key),
                     _provider.GetEntitySourceMapTableName(key)
                 })
            await transaction.ExecuteNonQueryAsync(_provider.DeleteTableSql(tableName), cancellationToken).ConfigureAwait(false);

        await transaction.ExecuteNonQueryAsync(_provider.CreateChangeLogChangeTableSql(key), cancellationToken).ConfigureAwait(false);
        await transaction.ExecuteNonQueryAsync(_provider.CreateChangeLogContentTableSql(key), cancellationToken).ConfigureAwait(false);
        await transaction.ExecuteNonQueryAsync(_provider.CreateEntitySourceMapTableSql(key), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<Timeline> UpdateTimelineAsync(Timeline current, Timeline updated, Change[] changes,
        IReadOnlyDictionary<int, string>? sourceIdMap, CancellationToken cancellationToken)
    {
        var key = current.TimelineKey;
        var result = updated with { StorageVersion = current.StorageVersion + 1 };

        using var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        var updatedRows = await transaction.ExecuteNonQueryAsync(_provider.UpdateChangeLogSql(),
        [
            DbQueryParameter.Create("ChangeLogKey", key),
            DbQueryParameter.Create("State", TimelineState.SerializeTimeline(result)),
            DbQueryParameter.Create("Timestamp", result.StorageVersion),
            DbQueryParameter.Create("CurrentTimestamp", current.StorageVersion),
        ], cancellationToken).ConfigureAwait(false);
        if (updatedRows != 1)
            throw new DBConcurrencyException($"Timeline '{key}' was changed or deleted by another update.");

        if (changes.Length > 0)
        {
            var lastSequence = changes[^1].ChangeId.Sequence;
            await transaction.InsertRowsAsync(_provider.ContentTable(key),
                [new DbRow(lastSequence, TimelineState.SerializeChanges(changes))], cancellationToken).ConfigureAwait(false);
            await transaction.ExecuteNonQueryAsync(_provider.CreateChangeSql(key),
            [
                DbQueryParameter.Create("LastSequence", lastSequence),
                DbQueryParameter.Create("ContentId", lastSequence),
            ], cancellationToken).ConfigureAwait(false);
        }

        if (sourceIdMap != null)
        {
            // The map keeps, per source id, the sequence of its entity's last change.
            var lastChangeByEntity = changes.GroupBy(c => c.EntityId).Select(g => g.Last());
            foreach (var change in lastChangeByEntity)
            {
                if (!sourceIdMap.TryGetValue(change.EntityId, out var sourceId))
                    continue;
                var entityTypeId = GetEntityTypeId(change.EntityType);
                var updatedEntries = await transaction.ExecuteNonQueryAsync(_provider.UpdateEntitySourceMapEntrySql(key),
                [
                    DbQueryParameter.Create("CurrentChangeSequence", change.ChangeId.Sequence),
                    DbQueryParameter.Create("EntityTypeId", entityTypeId),
                    DbQueryParameter.Create("EntitySourceId", sourceId),
                ], cancellationToken).ConfigureAwait(false);
                if (updatedEntries == 0)
                {
                    await transaction.InsertRowsAsync(_provider.EntitySourceMapTable(key),
                        [new DbRow(entityTypeId, sourceId, change.EntityId, change.ChangeId.Sequence)], cancellationToken).ConfigureAwait(false);
                }
            }
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<Change[]> GetChangesAsync(string timelineKey, long afterSequence, CancellationToken cancellationToken)
    {
        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(_provider.GetChangeRows(timelineKey),
            [
                DbQueryParameter.Create("FromLastSequence", (int)Math.Min(int.MaxValue, afterSequence + 1)),
                DbQueryParameter.Create("ToLastSequence", int.MaxValue),
            ],
            r => (LastSequence: r.GetInt32(0), ContentId: r.GetInt32(1)), cancellationToken).ConfigureAwait(false);

        var result = new List<Change>();
        foreach (var row in rows.OrderBy(r => r.LastSequence))
        {
            var contents = await connection.QueryAsync(_provider.GetContentSql(timelineKey),
                [DbQueryParameter.Create("ContentId", row.ContentId)],
                r => (byte[])r.GetValue(0), cancellationToken).ConfigureAwait(false);
            foreach (var content in contents)
                result.AddRange(TimelineState.DeserializeChanges(content).Where(c => c.ChangeId.Sequence > afterSequence));
        }
        return result.OrderBy(c => c.ChangeId.Sequence).ToArray();
    }

    public async Task<IReadOnlyDictionary<string, int>> GetSourceIdChangeSequencesAsync(string timelineKey, string entityType,
        string[] sourceIds, CancellationToken cancellationToken)
    {
        if (sourceIds.Length == 0)
            return new Dictionary<string, int>();

        var parameters = sourceIds.Select((id, i) => DbQueryParameter.Create($"SourceId{i}", id)).ToList();
        var sql = _provider.GetEntitySourceMapChangeIdsSql(timelineKey, parameters.Select(p => p.Name));
        parameters.Add(DbQueryParameter.Create("EntityTypeId", GetEntityTypeId(entityType)));

        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(sql, parameters, r => (SourceId: r.GetString(0), Sequence: r.GetInt32(1)),
            cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(r => r.SourceId, r => r.Sequence);
    }

    public async Task<IReadOnlyDictionary<int, string>> GetSourceIdsByEntityIdsAsync(string timelineKey, string entityType,
        int[] entityIds, CancellationToken cancellationToken)
    {
        if (entityIds.Length == 0)
            return new Dictionary<int, string>();

        var parameters = entityIds.Select((id, i) => DbQueryParameter.Create($"EntityId{i}", id)).ToList();
        var sql = _provider.GetEntitySourceMapSourceIdsSql(timelineKey, parameters.Select(p => p.Name));
        parameters.Add(DbQueryParameter.Create("EntityTypeId", GetEntityTypeId(entityType)));

        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(sql, parameters, r => (EntityId: r.GetInt32(0), SourceId: r.GetString(1)),
            cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(r => r.EntityId, r => r.SourceId);
    }

    public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        using var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        await transaction.ExecuteNonQueryAsync("delete from ChangeLog where ChangeLogKey = @ChangeLogKey",
            [DbQueryParameter.Create("ChangeLogKey", timelineKey)], cancellationToken).ConfigureAwait(false);
        foreach (var tableName in new[]
                 {
                     _provider.GetChangeLogChangeTableName(timelineKey), _provider.GetChangeLogContentTableName(timelineKey),
                     _provider.GetEntitySourceMapTableName(timelineKey)
                 })
            await transaction.ExecuteNonQueryAsync(_provider.DeleteTableSql(tableName), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        _changeLogCache.Remove(timelineKey);
    }

    public async Task<string> GetLatestTimelinesInfoAsync(CancellationToken cancellationToken)
    {
        var timelines = await GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var latest = timelines.Length == 0 ? (DateTime?)null : timelines.Max(t => t.LastUpdate.UpdatedUtcTime);
        return $"timelines={timelines.Length};lastUpdatedUtc={latest:O}";
    }

    public async Task<TimelineEnvironment[]> GetEnvironmentsAsync(CancellationToken cancellationToken)
    {
        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryAsync("select Content from TimelineEnvironment", null,
            r => TimelineState.DeserializeEnvironment(r.GetString(0)), cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveEnvironmentAsync(TimelineEnvironment environment, CancellationToken cancellationToken)
    {
        var environmentId = environment.Environment.EnvironmentId
                            ?? throw new ArgumentException("Environment has no environment ID.");
        using var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        await transaction.ExecuteNonQueryAsync("delete from TimelineEnvironment where EnvironmentId = @EnvironmentId",
            [DbQueryParameter.Create("EnvironmentId", environmentId)], cancellationToken).ConfigureAwait(false);
        await transaction.ExecuteNonQueryAsync(
            "insert into TimelineEnvironment (EnvironmentId, Content) values (@EnvironmentId, @Content)",
            [
                DbQueryParameter.Create("EnvironmentId", environmentId),
                DbQueryParameter.Create("Content", TimelineState.SerializeEnvironment(environment)),
            ], cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The timeline store keeps no document types of its own, so there is nothing to configure.
    /// </summary>
    public void Configure()
    {
    }

    public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
    {
        _changeLogCache.Clear();
        return Task.CompletedTask;
    }

    private static int GetEntityTypeId(string entityType)
    {
        var index = Array.IndexOf(EntityTypes.All, entityType);
        if (index < 0)
            throw new ArgumentException($"Unknown entity type '{entityType}'.");
        return index + 1;
    }
}
