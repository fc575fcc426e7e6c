/*
 * Creates one MsSqlDatabaseUpdateProvider per connection info, and all of them share the
 * MsSqlDatabaseProvider passed in here. Each takes its database type from its connection info.
 */
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.MsSql.DatabaseInitialization
{
    public class MsSqlDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
    {
        private readonly MsSqlDatabaseProvider _databaseProvider;

        public MsSqlDatabaseUpdateProviderFactory(MsSqlDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Virtual, so a subclass can return a different provider for the same input.
        /// </summary>
        public virtual IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo)
        {
            return new MsSqlDatabaseUpdateProvider(connectionInfo.DatabaseType, _databaseProvider, connectionInfo);
        }
    }
}
