using Npgsql;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling.PostgreSql;

/// <summary>
/// Setup connections to a PostgreSQL server given as "host" or "host:port", made on its
/// "postgres" database.
/// </summary>
public class PostgreSqlSetupDatabaseProvider : ISetupDatabaseProvider
{
    public async Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string username, string password, CancellationToken cancellationToken = default)
    {
        var connection = new NpgsqlConnection(CreateConnectionString(serverName, username, password));
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return new PostgreSqlSetupDatabaseConnection(connection);
    }

    public async Task<bool> TryLoginAsync(string serverName, string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = new NpgsqlConnection(CreateConnectionString(serverName, username, password));
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (NpgsqlException)
        {
            return false;
        }
    }

    public static string CreateConnectionString(string serverName, string username, string password, string database = "postgres")
    {
        var builder = new NpgsqlConnectionStringBuilder { Username = username, Password = password, Database = database, Pooling = false };
        var separator = serverName.LastIndexOf(':');
        if (separator > 0 && int.TryParse(serverName[(separator + 1)..], out var port))
        {
            builder.Host = serverName[..separator];
            builder.Port = port;
        }
        else
        {
            builder.Host = serverName;
        }
        return builder.ConnectionString;
    }

    private sealed class PostgreSqlSetupDatabaseConnection(NpgsqlConnection connection) : ISetupDatabaseConnection
    {
        public async Task<bool> DatabaseExistsAsync(string databaseName, CancellationToken cancellationToken = default)
        {
            return await ScalarAsync("select 1 from pg_database where datname = @Name", databaseName, null, cancellationToken).ConfigureAwait(false) != null;
        }

        public Task CreateDatabaseAsync(string databaseName, CancellationToken cancellationToken = default)
        {
            return ExecuteFormattedAsync("select format('create database %I', @Name::text)", databaseName, null, cancellationToken);
        }

        public async Task<bool> UserExistsAsync(string username, CancellationToken cancellationToken = default)
        {
            return await ScalarAsync("select 1 from pg_roles where rolname = @Name", username, null, cancellationToken).ConfigureAwait(false) != null;
        }

        public Task CreateUserAsync(string username, string password, CancellationToken cancellationToken = default)
        {
            return ExecuteFormattedAsync("select format('create role %I login password %L', @Name::text, @Value::text)", username, password, cancellationToken);
        }

        public Task SetDatabaseOwnerAsync(string databaseName, string username, CancellationToken cancellationToken = default)
        {
            return ExecuteFormattedAsync("select format('alter database %I owner to %I', @Name::text, @Value::text)", databaseName, username, cancellationToken);
        }

        public void Dispose() => connection.Dispose();

        private async Task<object?> ScalarAsync(string sql, string name, string? value, CancellationToken cancellationToken)
        {
            await using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("Name", name);
            if (value != null)
                command.Parameters.AddWithValue("Value", value);
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Statements that take no parameters (CREATE DATABASE, CREATE ROLE) are written by the
        /// server's format(), which quotes the names and values given to it as parameters.
        /// </summary>
        private async Task ExecuteFormattedAsync(string formatSql, string name, string? value, CancellationToken cancellationToken)
        {
            var statement = (string)(await ScalarAsync(formatSql, name, value, cancellationToken).ConfigureAwait(false))!;
            await using var command = new NpgsqlCommand(statement, connection);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
