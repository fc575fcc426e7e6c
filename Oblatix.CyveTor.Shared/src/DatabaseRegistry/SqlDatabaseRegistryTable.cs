using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.DatabaseRegistry;

public class SqlDatabaseRegistryTable : IDatabaseRegistryTable
{
    private readonly IDatabaseRegistryTableProvider _provider;

    public SqlDatabaseRegistryTable(IDatabaseRegistryTableProvider provider)
    {
        _provider = provider;
    }

    public async Task EnsureCreatedAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        if (await queryable.ExecuteScalarAsync(_provider.TableExistsSql(), null, cancellationToken).ConfigureAwait(false) == null)
            await queryable.ExecuteNonQueryAsync(_provider.CreateScript(), null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DatabaseRegistryRow?> GetAsync(IDatabaseQueryable queryable, string registryKey, CancellationToken cancellationToken)
    {
        var rows = await queryable.QueryAsync(_provider.GetByKeySql(), [DbQueryParameter.Create("RegistryKey", registryKey)], ReadRow, cancellationToken)
            .ConfigureAwait(false);
        return rows.SingleOrDefault();
    }

    /// <summary>
    /// LIKE wildcards in the start match loosely on the server, so the rows are checked again here.
    /// </summary>
    public async Task<DatabaseRegistryRow[]> GetByKeyStartAsync(IDatabaseQueryable queryable, string registryKeyStart, CancellationToken cancellationToken)
    {
        var rows = await queryable.QueryAsync(_provider.GetByKeyStartSql(), [DbQueryParameter.Create("RegistryKeyStart", registryKeyStart + "%")], ReadRow, cancellationToken)
            .ConfigureAwait(false);
        return rows.Where(r => r.RegistryKey.StartsWith(registryKeyStart, StringComparison.Ordinal)).ToArray();
    }

    public async Task<DatabaseRegistryRow?> SetAsync(IDatabaseQueryable queryable, string registryKey, string value, string? currentTimestamp, CancellationToken cancellationToken)
    {
        var row = new DatabaseRegistryRow(
            registryKey,
            value,
            ((currentTimestamp == null ? null : RandomSequence.Parse(currentTimestamp)) ?? RandomSequence.Zero).Next().Format(),
            DateTime.UtcNow);
        var parameters = new List<DbQueryParameter>
        {
            DbQueryParameter.Create("RegistryKey", row.RegistryKey),
            DbQueryParameter.Create("Value", row.Value),
            DbQueryParameter.Create("Timestamp", row.Timestamp),
            DbQueryParameter.Create("UpdatedUtcTime", row.UpdatedUtcTime),
        };
        if (currentTimestamp == null)
        {
            await queryable.ExecuteNonQueryAsync(_provider.CreateSql(), parameters, cancellationToken).ConfigureAwait(false);
            return row;
        }
        parameters.Add(DbQueryParameter.Create("CurrentTimestamp", currentTimestamp));
        return await queryable.ExecuteNonQueryAsync(_provider.UpdateSql(), parameters, cancellationToken).ConfigureAwait(false) == 1 ? row : null;
    }

    public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string registryKey, string currentTimestamp, CancellationToken cancellationToken)
    {
        return await queryable.ExecuteNonQueryAsync(
            _provider.DeleteSql(),
            [DbQueryParameter.Create("RegistryKey", registryKey), DbQueryParameter.Create("CurrentTimestamp", currentTimestamp)],
            cancellationToken).ConfigureAwait(false) == 1;
    }

    private static DatabaseRegistryRow ReadRow(DbDataReader reader)
    {
        return new DatabaseRegistryRow(
            reader.GetString(0),
            reader.IsDBNull(1) ? "" : reader.GetString(1),
            reader.GetString(2),
            DateTime.SpecifyKind(reader.GetDateTime(3), DateTimeKind.Utc));
    }
}
