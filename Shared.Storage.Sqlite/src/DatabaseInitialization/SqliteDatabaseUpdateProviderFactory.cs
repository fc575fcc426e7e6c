using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.Sqlite.DatabaseInitialization;

public class SqliteDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
{
	private readonly SqliteDatabaseProvider _databaseProvider;

	public SqliteDatabaseUpdateProviderFactory(SqliteDatabaseProvider databaseProvider)
	{
		_databaseProvider = databaseProvider;
	}

	public virtual IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo)
	{
		return new SqliteDatabaseUpdateProvider(_databaseProvider, connectionInfo);
	}
}
