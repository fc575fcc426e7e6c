/*
 * Registers in Autofac the timeline database on PostgreSQL: shared storage, a document database on
 * the timeline provider's Core connection, the SQL provider, a change log cache, one
 * SqlTimelineDatabase, and the schema updaters for the Timeline database.
 */
using System;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Sql;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.PostgreSql.Timelines;

namespace Shared.Storage.PostgreSql.Timelines
{
    [DatabaseServiceProvider("PostgreSql", "Timeline")]
    public class PostgreSqlTimelineDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterPostgreSqlStorage();

            builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<PostgreSqlTimelineDatabaseProvider>().ConnectionInfo);

            // AsSelf is needed because the document database and updater lambdas resolve the
            // concrete provider for its connection.
            builder.RegisterType<PostgreSqlTimelineDatabaseProvider>()
                .As<ISqlTimelineDatabaseProvider>().AsSelf().SingleInstance();

            // A single ChangeLogCache is shared with the timeline database built below.
            builder.RegisterType<ChangeLogCache>().SingleInstance();

            // One instance serves as ITimelineDatabase, IDocumentDatabase and ICacheThingsAsync.
            // Since the factory runs once, CreateSqlDocumentDatabase is called once per container.
            builder.Register(c => new SqlTimelineDatabase(
                    c.Resolve<IGlobalAppSettingsSnapshot>(),
                    c.Resolve<PostgreSqlDatabaseProvider>(),
                    c.Resolve<ISqlTimelineDatabaseProvider>(),
                    CreateSqlDocumentDatabase(c),
                    c.Resolve<ChangeLogCache>(),
                    c.Resolve<PostgreSqlSequence>()))
                .As<ITimelineDatabase>()
                .As<IDocumentDatabase>()
                .As<ICacheThingsAsync>()
                .SingleInstance();

            // The updaters are passed after the Timeline name, starting with the script updater
            // for version 1.0.0.0.
            builder.RegisterPostgreSqlDatabaseUpdater(c => c.Resolve<PostgreSqlTimelineDatabaseProvider>().ConnectionInfo,
                "Timeline",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0)),
                new SqlTimelineVersionUpdater_1_0_1_0("Key", false),
                new SqlTimelineVersionUpdater_1_0_2_0()
            );

        }

        /// <summary>
        /// Returns a new object on every call; it is shared only because the single-instance
        /// registration that calls it runs once.
        /// </summary>
        private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
        {
            return new SqlDocumentDatabase(
                    c.Resolve<PostgreSqlDocumentDatabaseProvider>(),
                    c.Resolve<PostgreSqlSequence>()
                    );
        }
    }
}
