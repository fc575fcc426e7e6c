/*
 * Adapts one PostgreSQL database to the shared database updater. The constructor takes a
 * non-pooled database for the given connection info and builds a display name. Connection and
 * transaction calls then run against that database and block on its async methods. Version checks
 * and the choice of upgraders are passed to SqlUpgradeHelper. The database must already exist, and
 * no backup is made.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DatabaseVersioning;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Npgsql;
using Shared.Storage.PostgreSql.DocumentDb;

namespace Shared.Storage.PostgreSql.DatabaseInitialization;

public class PostgreSqlDatabaseUpdateProvider : IDatabaseUpdaterProvider
{
	private readonly PostgreSqlDatabaseProvider _databaseProvider;

	private readonly PostgreSqlDatabase _database;

	public string DatabaseType { get; }

	public string ConnectionInfoKey => _database.ConnectionInfoKey;

	public string DatabaseName { get; }

	public PostgreSqlDatabaseUpdateProvider(string databaseType, PostgreSqlDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
	{
		DatabaseType = databaseType;
		_databaseProvider = databaseProvider;
		// Taken once per instance, so every connection and update transaction below uses this same
		// non-pooled database.
		_database = databaseProvider.GetNonConnectionPooledDatabase(connectionInfo);
		DatabaseName = CreateDatabaseName(connectionInfo.ConnectionString);
	}

	public IDatabaseConnection OpenConnection()
	{
		// Waits synchronously on the async open with no cancellation, so the caller blocks until
		// the connection opens or the open throws.
		return _database.OpenConnectionAsync(CancellationToken.None).Result;
	}

	public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
	{
		return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
	}

	public IDatabaseQueryable StartUpdate()
	{
		return _database.StartTransactionAsync(CancellationToken.None).Result;
	}

	/// <summary>
	/// The cast requires the queryable to be a PostgreSqlDatabaseTransaction, such as the one
	/// StartUpdate returns; any other type throws InvalidCastException.
	/// </summary>
	public void CommitUpdate(IDatabaseQueryable queryable)
	{
		((PostgreSqlDatabaseTransaction)queryable).Commit();
	}

	public bool DatabaseExists()
	{
		// Opening and disposing a connection is the only test: success returns true, and a failed
		// open throws rather than returning false.
		using (OpenConnection())
		{
		}
		return true;
	}

	public string CheckDatabaseForErrors()
	{
		return null;
	}

	public void CreateDatabase()
	{
		if (!DatabaseExists())
		{
			throw new InvalidOperationException("Database needs to be created manually.");
		}
	}

	/// <summary>
	/// No copy is made: the provider returns itself as the backup, and switching to it does
	/// nothing.
	/// </summary>
	public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
	{
		return this;
	}

	public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
	{
	}

	public DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
	{
		return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
	}

	public ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
	{
		return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
	}

	/// <summary>
	/// Joins Host and Database, so "Host=db1;Database=app" gives "db1, app"; any parse error yields
	/// "(invalid connection string)" instead of failing the constructor.
	/// </summary>
	private string CreateDatabaseName(string connectionString)
	{
		try
		{
			NpgsqlConnectionStringBuilder npgsqlConnectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);
			return npgsqlConnectionStringBuilder.Host + ", " + npgsqlConnectionStringBuilder.Database;
		}
		catch
		{
			return "(invalid connection string)";
		}
	}
}
