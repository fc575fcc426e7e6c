/*
 * Builds a PostgreSqlDatabaseUpdateProvider for each connection info, passing the connection's own
 * DatabaseType. Every provider built here shares the single PostgreSqlDatabaseProvider given to
 * the constructor.
 */
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DatabaseInitialization;

public class PostgreSqlDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
{
	private readonly PostgreSqlDatabaseProvider _databaseProvider;

	public PostgreSqlDatabaseUpdateProviderFactory(PostgreSqlDatabaseProvider databaseProvider)
	{
		_databaseProvider = databaseProvider;
	}

	public virtual IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo)
	{
		return new PostgreSqlDatabaseUpdateProvider(connectionInfo.DatabaseType, _databaseProvider, connectionInfo);
	}
}
