using System.Data;
using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// Runs SQL on an open connection, in a transaction when one is given.
/// </summary>
internal static class DatabaseCommands
{
    public static DbCommand Create(DbConnection connection, DbTransaction? transaction, Func<object?, DbType?> getDbType, string sql, IEnumerable<DbQueryParameter>? parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        if (parameters != null)
        {
            foreach (var parameter in parameters)
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = "@" + parameter.Name;
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                if (getDbType(parameter.Value) is { } dbType)
                    dbParameter.DbType = dbType;
                command.Parameters.Add(dbParameter);
            }
        }
        return command;
    }

    public static async Task<int> ExecuteNonQueryAsync(DbConnection connection, DbTransaction? transaction, Func<object?, DbType?> getDbType, string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken)
    {
        await using var command = Create(connection, transaction, getDbType, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<object?> ExecuteScalarAsync(DbConnection connection, DbTransaction? transaction, Func<object?, DbType?> getDbType, string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken)
    {
        await using var command = Create(connection, transaction, getDbType, sql, parameters);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is DBNull ? null : value;
    }

    public static async Task<T[]> QueryAsync<T>(DbConnection connection, DbTransaction? transaction, Func<object?, DbType?> getDbType, string sql, IEnumerable<DbQueryParameter>? parameters, Func<DbDataReader, T> readRow, CancellationToken cancellationToken)
    {
        await using var command = Create(connection, transaction, getDbType, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(readRow(reader));
        return rows.ToArray();
    }

    /// <summary>
    /// Multi-row inserts of at most maxBatchSize rows each, values bound as parameters.
    /// </summary>
    public static async Task InsertRowsAsync(DbConnection connection, DbTransaction? transaction, Func<object?, DbType?> getDbType, DbTable table, DbRow[] rows, int maxBatchSize, CancellationToken cancellationToken)
    {
        foreach (var batch in rows.Chunk(Math.Max(1, maxBatchSize)))
        {
            var parameters = new List<DbQueryParameter>();
            var values = new List<string>();
            foreach (var row in batch)
            {
                if (row.Count != table.Columns.Length)
                    throw new ArgumentException($"Invalid number of columns. Expected {table.Columns.Length}.");
                var names = new List<string>();
                for (var i = 0; i < row.Count; i++)
                {
                    var name = "p" + parameters.Count;
                    parameters.Add(DbQueryParameter.Create(name, row[i]));
                    names.Add("@" + name);
                }
                values.Add("(" + string.Join(", ", names) + ")");
            }
            var sql = $"insert into {table.Name}({string.Join(", ", table.Columns.Select(c => c.Name))}) values {string.Join(", ", values)}";
            await ExecuteNonQueryAsync(connection, transaction, getDbType, sql, parameters, cancellationToken).ConfigureAwait(false);
        }
    }
}
