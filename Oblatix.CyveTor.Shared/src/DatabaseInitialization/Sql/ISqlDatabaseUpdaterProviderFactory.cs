using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;

public interface ISqlDatabaseUpdaterProviderFactory
{
    IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo);
}
