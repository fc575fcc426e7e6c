using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// Something SQL can be run on: an open connection or a transaction.
/// </summary>
public interface IDatabaseQueryable : IDisposable
{
    ISqlDatabase Database { get; }

    Task<int> ExecuteNonQueryAsync(string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken);

    Task<object?> ExecuteScalarAsync(string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken);

    /// <summary>
    /// Reads every row of the result with the given function.
    /// </summary>
    Task<T[]> QueryAsync<T>(string sql, IEnumerable<DbQueryParameter>? parameters, Func<DbDataReader, T> readRow, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts the rows into the table; one statement per batch of rows.
    /// </summary>
    Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);
}

public static class DatabaseQueryableExtensions
{
    public static Task<int> ExecuteNonQueryAsync(this IDatabaseQueryable queryable, string sql, CancellationToken cancellationToken)
        => queryable.ExecuteNonQueryAsync(sql, null, cancellationToken);

    public static Task<object?> ExecuteScalarAsync(this IDatabaseQueryable queryable, string sql, CancellationToken cancellationToken)
        => queryable.ExecuteScalarAsync(sql, null, cancellationToken);

    public static Task<T[]> QueryAsync<T>(this IDatabaseQueryable queryable, string sql, Func<DbDataReader, T> readRow, CancellationToken cancellationToken)
        => queryable.QueryAsync(sql, null, readRow, cancellationToken);

    public static Task<int> ExecuteNonQueryAsync(this IDatabaseQueryable queryable, DbQuery query, CancellationToken cancellationToken)
        => queryable.ExecuteNonQueryAsync(query.Sql, query.Parameters, cancellationToken);

    public static Task<object?> ExecuteScalarAsync(this IDatabaseQueryable queryable, DbQuery query, CancellationToken cancellationToken)
        => queryable.ExecuteScalarAsync(query.Sql, query.Parameters, cancellationToken);

    public static Task<T[]> QueryAsync<T>(this IDatabaseQueryable queryable, DbQuery query, Func<DbDataReader, T> readRow, CancellationToken cancellationToken)
        => queryable.QueryAsync(query.Sql, query.Parameters, readRow, cancellationToken);
}
