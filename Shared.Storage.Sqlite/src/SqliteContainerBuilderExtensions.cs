using System;
using System.Collections.Generic;
using System.Data.Common;
using Autofac;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Shared.Storage.Sqlite.DatabaseInitialization;
using Shared.Storage.Sqlite.DatabaseRegistry;

namespace Shared.Storage.Sqlite;

public static class SqliteContainerBuilderExtensions
{
    /// <summary>
    /// Static and shared by every caller, so each builder is registered at most once per process.
    /// The set also keeps builders referenced for the life of the process.
    /// </summary>
    private static readonly HashSet<ContainerBuilder> _registeredBuilders = new();

    /// <summary>
    /// Idempotent per builder, so several service providers can call it on the same builder.
    /// </summary>
    public static void RegisterSqliteStorage(this ContainerBuilder builder)
    {
        if (!_registeredBuilders.Add(builder))
            return;

        builder.RegisterType<SqliteDatabaseProvider>().AsSelf().As<ISqlDatabaseProvider>().SingleInstance();
        builder.RegisterType<SqliteDatabaseUpdateProviderFactory>().SingleInstance();
        builder.RegisterType<SqliteDatabaseRegistryTableProvider>().SingleInstance();
    }

    /// <summary>
    /// Ties the generic SQL updater to the SQLite update provider and registry table.
    /// </summary>
    public static void RegisterSqliteDatabaseUpdater(
        this ContainerBuilder builder,
        Func<IComponentContext, SqlConnectionInfo> getConnectionInfo,
        string databaseName,
        params ISqlDatabaseVersionUpdater[] updaters)
    {
        builder.RegisterSqlDatabaseUpdater
        <SqliteDatabaseUpdateProviderFactory, SqliteDatabaseRegistryTableProvider>(
            getConnectionInfo,
            databaseName,
            updaters);
    }
}
