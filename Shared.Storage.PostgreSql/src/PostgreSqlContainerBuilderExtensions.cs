/*
 * Registers the PostgreSQL storage services with an Autofac builder, and wires SQL database
 * updaters to the PostgreSQL update provider factory and registry table provider. Storage
 * registration is guarded by a static set of builders, so each builder gets it once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Autofac;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.DatabaseRegistry;

namespace Shared.Storage.PostgreSql;

public static class PostgreSqlContainerBuilderExtensions
{
    /// <summary>
    /// Holds every builder seen by any caller for the life of the process.
    /// </summary>
    private static readonly HashSet<ContainerBuilder> _registeredBuilders = new();

    public static void RegisterPostgreSqlStorage(this ContainerBuilder builder)
    {
        // Add returns false for a builder already in the set, so a second call on the same builder
        // registers nothing.
        if (!_registeredBuilders.Add(builder))
            return;

        builder.RegisterType<PostgreSqlDatabaseProvider>().AsSelf().As<ISqlDatabaseProvider>().SingleInstance();
        builder.RegisterType<PostgreSqlDatabaseUpdateProviderFactory>().SingleInstance();
        builder.RegisterType<PostgreSqlDatabaseRegistryTableProvider>().SingleInstance();
    }

    public static void RegisterPostgreSqlDatabaseUpdater(
        this ContainerBuilder builder,
        Func<IComponentContext, SqlConnectionInfo> getConnectionInfo,
        string databaseName,
        params ISqlDatabaseVersionUpdater[] updaters)
    {
        // Delegates to the shared SQL updater registration and supplies the PostgreSQL types; the
        // arguments are passed through unchanged.
        builder.RegisterSqlDatabaseUpdater
        <PostgreSqlDatabaseUpdateProviderFactory, PostgreSqlDatabaseRegistryTableProvider>(
            getConnectionInfo,
            databaseName,
            updaters);
    }
}
