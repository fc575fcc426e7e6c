using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;

/// <summary>
/// The change log index tables on a SQL database. Each index table is created the first time it
/// is needed; the names of tables known to exist are kept in memory.
/// </summary>
public class SqlChangeLogIndexDatabase : IChangeLogIndexDatabase, IDocumentDatabase
{
    private readonly ISqlDatabaseProvider _databaseProvider;
    private readonly ISqlChangeLogIndexDatabaseProvider _provider;
    private readonly Lazy<ChangeLogIndexUpdaters> _updaters;
    private readonly ILogger<SqlChangeLogIndexDatabase> _logger;
    private readonly ConcurrentDictionary<string, bool> _existingTables = new(StringComparer.OrdinalIgnoreCase);

    public SqlChangeLogIndexDatabase(
        SqlDocumentDatabase documentDatabase,
        ISqlDatabaseProvider databaseProvider,
        ISqlChangeLogIndexDatabaseProvider provider,
        Lazy<ChangeLogIndexUpdaters> updaters,
        ILogger<SqlChangeLogIndexDatabase> logger)
    {
        _databaseProvider = databaseProvider;
        _provider = provider;
        _updaters = updaters;
        _logger = logger;
    }

    public ISqlDatabase Database => _databaseProvider.GetDatabase(_provider.ConnectionInfo);

    public async Task<string> EnsureIndexTableAsync(string changeLogKey, string indexName, string? tableNameSuffix,
        string createTableScript, CancellationToken cancellationToken)
    {
        var tableName = _provider.GetChangeLogIndexTableName(changeLogKey, indexName, tableNameSuffix);
        if (_existingTables.ContainsKey(tableName))
            return tableName;

        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var tables = await GetIndexTablesAsync(connection, cancellationToken).ConfigureAwait(false);
        if (!tables.Contains(tableName, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Creating change log index table {TableName}.", tableName);
            await connection.ExecuteNonQueryAsync(createTableScript.Replace("{TableName}", tableName), cancellationToken)
                .ConfigureAwait(false);
        }

        _existingTables[tableName] = true;
        return tableName;
    }

    public async Task DeleteIndexesAsync(string changeLogKey, CancellationToken cancellationToken)
    {
        var prefix = _provider.GetChangeLogIndexTableName(changeLogKey, "x")[..^13];
        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var table in (await GetIndexTablesAsync(connection, cancellationToken).ConfigureAwait(false))
                 .Where(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            await connection.ExecuteNonQueryAsync(_provider.DeleteTableSql(table), cancellationToken).ConfigureAwait(false);
            _existingTables.TryRemove(table, out _);
        }
    }

    /// <summary>
    /// The index database keeps no document types of its own, so there is nothing to configure.
    /// </summary>
    public void Configure()
    {
    }

    public Task UpdateIndexesAsync(string changeLogKey, IReadOnlyList<Change> changes, CancellationToken cancellationToken) =>
        _updaters.Value.UpdateAsync(changeLogKey, changes, cancellationToken);

    private Task<string[]> GetIndexTablesAsync(IDatabaseQueryable connection, CancellationToken cancellationToken) =>
        connection.QueryAsync(_provider.GetChangeLogIndexTablesSql(), r => r.GetString(0), cancellationToken);
}
