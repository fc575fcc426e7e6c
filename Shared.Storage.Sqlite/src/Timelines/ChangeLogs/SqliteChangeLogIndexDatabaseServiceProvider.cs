using System;
using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Microsoft.Extensions.Logging;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs
{
    /// <summary>
    /// Registers the change log index database and one SQL provider pair per index kind for
    /// SQLite.
    /// </summary>
    [DatabaseServiceProvider("Sqlite", "ChangeLogIndex")]
    public class SqliteChangeLogIndexDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSqliteStorage();

            builder.RegisterSqliteDocumentDatabase(c => c.Resolve<SqliteChangeLogIndexDatabaseProvider>().ConnectionInfo);
            // The index database gets its own SqlDocumentDatabase instance rather than the one
            // registered above. Updaters are passed as Lazy so they are only built on first use.
            builder.Register(c => new SqlChangeLogIndexDatabase(
                        new SqlDocumentDatabase(
                        c.Resolve<SqliteDocumentDatabaseProvider>(),
                        c.Resolve<SqliteSequence>()),
                c.Resolve<SqliteDatabaseProvider>(),
                c.Resolve<ISqlChangeLogIndexDatabaseProvider>(),
                c.Resolve<Lazy<ChangeLogIndexUpdaters>>(),
                c.Resolve<ILogger<SqlChangeLogIndexDatabase>>()))
                .As<IChangeLogIndexDatabase>()
                .As<IDocumentDatabase>()
                .SingleInstance()
                .AsSelf();

            builder.RegisterType<SqliteChangeLogIndexDatabaseProvider>().As<ISqlChangeLogIndexDatabaseProvider>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogEntityReferenceCountIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount.IChangeLogEntityReferenceCountIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<SqliteChangeLogEntityReferenceCountIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogEntityKeyIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityKey.IChangeLogEntityKeyIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<SqliteChangeLogEntityKeyIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityKeyIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogEntityChangeByEntityIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId.IChangeLogEntityChangeByEntityIdIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<SqliteChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId.IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<SqliteChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotEntitySequenceByEntityId.IChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<SqliteChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider>()
                .As<ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotFirstDependentEntityByEntityId.IChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<SqliteChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider>()
                .As<ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider>()
                .SingleInstance();            
        }
    }
}
