using System;
using System.Collections.Generic;
using Autofac;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.Sequences;

public static class PostgreSqlSequenceContainerBuilderExtensions
{
    public static void RegisterPostgreSqlSequence(
        this ContainerBuilder builder,
        Func<IComponentContext, SqlConnectionInfo> getConnectionInfo
    )
    {
        // Guards against registering storage and PostgreSqlSequence twice on the same builder when
        // this is called more than once.
        if (!_registeredBuilders.Contains(builder))
        {
            _registeredBuilders.Add(builder);

            builder.RegisterPostgreSqlStorage();
            builder.RegisterType<PostgreSqlSequence>().SingleInstance();
        }
        // Sits outside the guard, so each call adds an updater for the connection info it is
        // given.
        builder.RegisterPostgreSqlDatabaseUpdater(
            getConnectionInfo,
            databaseName: "Sequence",
            new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SequenceScripts.V1_0_0_0)
        );
    }

    static readonly HashSet<ContainerBuilder> _registeredBuilders = new();
}
