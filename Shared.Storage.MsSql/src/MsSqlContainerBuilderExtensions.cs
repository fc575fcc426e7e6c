using Autofac;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Shared.Storage.MsSql.DatabaseInitialization;
using Shared.Storage.MsSql.DatabaseRegistry;

namespace Shared.Storage.MsSql;

public static class MsSqlContainerBuilderExtensions
{
    private static readonly HashSet<ContainerBuilder> _registeredBuilders = new();

    /// <summary>
    /// The provider, update factory and registry table; once per builder.
    /// </summary>
    public static void RegisterMsSqlStorage(this ContainerBuilder builder)
    {
        if (!_registeredBuilders.Add(builder))
            return;

        builder.RegisterType<MsSqlDatabaseProvider>().AsSelf().As<ISqlDatabaseProvider>().SingleInstance();
        builder.RegisterType<MsSqlDatabaseUpdateProviderFactory>().SingleInstance();
        builder.RegisterType<MsSqlDatabaseRegistryTableProvider>().SingleInstance();
    }

    public static void RegisterMsSqlDatabaseUpdater(
        this ContainerBuilder builder,
        Func<IComponentContext, SqlConnectionInfo> getConnectionInfo,
        string databaseName,
        params ISqlDatabaseVersionUpdater[] updaters)
    {
        builder.RegisterSqlDatabaseUpdater<MsSqlDatabaseUpdateProviderFactory, MsSqlDatabaseRegistryTableProvider>(
            getConnectionInfo,
            databaseName,
            updaters);
    }
}
