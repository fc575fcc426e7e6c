/*
 * Registers in Autofac the services behind the change log index database on PostgreSQL: the shared
 * PostgreSQL storage pieces, a document database bound to the index provider's connection, one
 * SqlChangeLogIndexDatabase, and six index databases, each beside the PostgreSQL provider that
 * writes its SQL. Every registration made directly here is a single instance, built once per
 * container and shared. The lambdas resolve their dependencies only when first resolved, so the
 * order of the calls in this method does not matter to Autofac.
 */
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
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs
{
    /// <summary>
    /// The attribute pairs this provider with the PostgreSql storage kind and the ChangeLogIndex
    /// database role. The timeline provider carries the same storage kind with the Timeline role.
    /// </summary>
    [DatabaseServiceProvider("PostgreSql", "ChangeLogIndex")]
    public class PostgreSqlChangeLogIndexDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterPostgreSqlStorage();

            // The connection comes from PostgreSqlChangeLogIndexDatabaseProvider resolved as its
            // concrete type, which works because that type is also registered AsSelf below.
            builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<PostgreSqlChangeLogIndexDatabaseProvider>().ConnectionInfo);
            // Built by hand so that a fresh SqlDocumentDatabase is wrapped inside it. As a single
            // instance, the factory runs once, and the same object answers for
            // IChangeLogIndexDatabase, IDocumentDatabase and its own type. Lazy defers building
            // ChangeLogIndexUpdaters until Value is first read, not when the index database is
            // created.
            builder.Register(c => new SqlChangeLogIndexDatabase(
                        new SqlDocumentDatabase(
                        c.Resolve<PostgreSqlDocumentDatabaseProvider>(),
                        c.Resolve<PostgreSqlSequence>()),
                c.Resolve<PostgreSqlDatabaseProvider>(),
                c.Resolve<ISqlChangeLogIndexDatabaseProvider>(),
                c.Resolve<Lazy<ChangeLogIndexUpdaters>>(),
                c.Resolve<ILogger<SqlChangeLogIndexDatabase>>()))
                .As<IChangeLogIndexDatabase>()
                .As<IDocumentDatabase>()
                .SingleInstance()
                .AsSelf();

            // AsSelf keeps the concrete type resolvable for the connection lookup above. Because
            // it is one registration with SingleInstance, both services share one object.
            builder.RegisterType<PostgreSqlChangeLogIndexDatabaseProvider>().As<ISqlChangeLogIndexDatabaseProvider>()
                .AsSelf()
                .SingleInstance();

            // From here on, each index is registered as a pair: the generic Sql index database
            // under its shared interface, and a PostgreSQL provider under the matching Sql
            // provider interface. Registering by type lets Autofac fill constructor parameters
            // from the container.
            builder.RegisterType<SqlChangeLogEntityReferenceCountIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount.IChangeLogEntityReferenceCountIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<PostgreSqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogEntityKeyIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityKey.IChangeLogEntityKeyIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<PostgreSqlChangeLogEntityKeyIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityKeyIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogEntityChangeByEntityIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId.IChangeLogEntityChangeByEntityIdIndexDatabase>()
                .SingleInstance();
            // The statements this provider and the next one emit are those shown in their own
            // classes, including the EntityId upsert.
            builder.RegisterType<PostgreSqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId.IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<PostgreSqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
                .As<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotEntitySequenceByEntityId.IChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<PostgreSqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider>()
                .As<ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase>()
                .As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotFirstDependentEntityByEntityId.IChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase>()
                .SingleInstance();
            builder.RegisterType<PostgreSqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider>()
                .As<ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider>()
                .SingleInstance();            
        }
    }
}
