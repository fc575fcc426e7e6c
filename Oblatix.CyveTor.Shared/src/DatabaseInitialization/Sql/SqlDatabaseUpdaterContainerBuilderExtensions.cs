using Autofac;
using Oblatix.CyveTor.Shared.DatabaseRegistry;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;

public static class SqlDatabaseUpdaterContainerBuilderExtensions
{
    /// <summary>
    /// Registers the updater of a database name; DatabaseInitializationService runs the updaters in
    /// the order registered (one database and name once). Also registers the registry table of the
    /// provider as IDatabaseRegistryTable, unless one is registered already.
    /// </summary>
    public static void RegisterSqlDatabaseUpdater<TUpdaterProviderFactory, TRegistryTableProvider>(
        this ContainerBuilder builder,
        Func<IComponentContext, SqlConnectionInfo> getConnectionInfo,
        string databaseName,
        params ISqlDatabaseVersionUpdater[] updaters)
        where TUpdaterProviderFactory : ISqlDatabaseUpdaterProviderFactory
        where TRegistryTableProvider : IDatabaseRegistryTableProvider
    {
        builder.Register(c => new SqlDatabaseRegistryTable(c.Resolve<TRegistryTableProvider>()))
            .As<IDatabaseRegistryTable>()
            .SingleInstance()
            .PreserveExistingDefaults();
        builder.Register(c =>
            {
                var context = c.Resolve<IComponentContext>();
                return new SqlDatabaseUpdater(
                    databaseName,
                    () => getConnectionInfo(context),
                    c.Resolve<TUpdaterProviderFactory>(),
                    new SqlDatabaseRegistryTable(c.Resolve<TRegistryTableProvider>()),
                    updaters);
            })
            .As<IDatabaseUpdater>()
            .SingleInstance();
    }
}
