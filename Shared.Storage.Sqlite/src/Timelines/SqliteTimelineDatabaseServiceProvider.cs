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
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Shared.Storage.Sqlite.Timelines;

namespace Shared.Storage.Sqlite.Timelines
{
    /// <summary>
    /// The attribute pairs this registration with the Sqlite provider and the Timeline
    /// database.
    /// </summary>
    [DatabaseServiceProvider("Sqlite", "Timeline")]
    public class SqliteTimelineDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSqliteStorage();

            // The document database connection is resolved lazily from the timeline provider, so
            // it uses the same core connection info.
            builder.RegisterSqliteDocumentDatabase(c => c.Resolve<SqliteTimelineDatabaseProvider>().ConnectionInfo);

            builder.RegisterType<SqliteTimelineDatabaseProvider>()
                .As<ISqlTimelineDatabaseProvider>().AsSelf().SingleInstance();

            builder.RegisterType<ChangeLogCache>().SingleInstance();

            // A single SqlTimelineDatabase instance serves as timeline, document database and
            // cache, so every consumer shares the same ChangeLogCache.
            builder.Register(c => new SqlTimelineDatabase(
                    c.Resolve<IGlobalAppSettingsSnapshot>(),
                    c.Resolve<SqliteDatabaseProvider>(),
                    c.Resolve<ISqlTimelineDatabaseProvider>(),
                    CreateSqlDocumentDatabase(c),
                    c.Resolve<ChangeLogCache>(),
                    c.Resolve<SqliteSequence>()))
                .As<ITimelineDatabase>()
                .As<IDocumentDatabase>()
                .As<ICacheThingsAsync>()
                .SingleInstance();

            builder.RegisterSqliteDatabaseUpdater(c => c.Resolve<SqliteTimelineDatabaseProvider>().ConnectionInfo,
                "Timeline",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0)),
                new SqlTimelineVersionUpdater_1_0_1_0("Key", false),
                new SqlTimelineVersionUpdater_1_0_2_0()
            );

        }

        private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
        {
            return new SqlDocumentDatabase(
                    c.Resolve<SqliteDocumentDatabaseProvider>(),
                    c.Resolve<SqliteSequence>()
                    );
        }
    }
}
