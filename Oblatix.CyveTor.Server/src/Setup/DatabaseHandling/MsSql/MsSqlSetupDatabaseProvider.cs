using Microsoft.Data.SqlClient;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling.MsSql;

/// <summary>
/// Setup connections to a SQL Server instance, made on its master database.
/// </summary>
public class MsSqlSetupDatabaseProvider : ISetupDatabaseProvider
{
    public async Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string username, string password, CancellationToken cancellationToken = default)
    {
        var connection = new SqlConnection(CreateConnectionString(serverName, username, password));
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return new MsSqlSetupDatabaseConnection(connection);
    }

    public async Task<bool> TryLoginAsync(string serverName, string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = new SqlConnection(CreateConnectionString(serverName, username, password));
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (SqlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Without a username the Windows account of the server is used.
    /// </summary>
    public static string CreateConnectionString(string serverName, string username, string password, string database = "master")
    {
        var builder = new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = database, Pooling = false, TrustServerCertificate = true };
        if (string.IsNullOrEmpty(username))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = username;
            builder.Password = password;
        }
        return builder.ConnectionString;
    }

    private sealed class MsSqlSetupDatabaseConnection(SqlConnection connection) : ISetupDatabaseConnection
    {
        public async Task<bool> DatabaseExistsAsync(string databaseName, CancellationToken cancellationToken = default)
        {
            return await ExecuteAsync("select db_id(@Name)", databaseName, null, scalar: true, cancellationToken).ConfigureAwait(false) is not (null or DBNull);
        }

        public Task CreateDatabaseAsync(string databaseName, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync("declare @sql nvarchar(max) = N'create database ' + quotename(@Name); exec (@sql)", databaseName, null, false, cancellationToken);
        }

        public async Task<bool> UserExistsAsync(string username, CancellationToken cancellationToken = default)
        {
            return await ExecuteAsync("select 1 from sys.server_principals where name = @Name", username, null, true, cancellationToken).ConfigureAwait(false) != null;
        }

        public Task CreateUserAsync(string username, string password, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(
                "declare @sql nvarchar(max) = N'create login ' + quotename(@Name) + N' with password = ' + quotename(@Value, '''') + N', check_policy = off'; exec (@sql)",
                username, password, false, cancellationToken);
        }

        public Task SetDatabaseOwnerAsync(string databaseName, string username, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(
                "declare @sql nvarchar(max) = N'alter authorization on database::' + quotename(@Name) + N' to ' + quotename(@Value); exec (@sql)",
                databaseName, username, false, cancellationToken);
        }

        public void Dispose() => connection.Dispose();

        private async Task<object?> ExecuteAsync(string sql, string name, string? value, bool scalar, CancellationToken cancellationToken)
        {
            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@Name", name);
            if (value != null)
                command.Parameters.AddWithValue("@Value", value);
            if (scalar)
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
    }
}
