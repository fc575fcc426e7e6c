namespace Shared.Storage.MsSql.Timelines.ChangeLogs;

using System;
using Autofac;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Shared.Storage.MsSql.DocumentDb;
using Shared.Storage.MsSql.Sequences;
using Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes;

/// <summary>
/// Registers the change log index database and one SQL provider pair per index kind for SQL
/// Server, as PostgreSqlChangeLogIndexDatabaseServiceProvider does for PostgreSQL.
/// </summary>
[DatabaseServiceProvider("MsSql", "ChangeLogIndex")]
public class MsSqlChangeLogIndexDatabaseServiceProvider : IDatabaseServiceProvider
{
	public void RegisterServices(ContainerBuilder builder)
	{
		builder.RegisterMsSqlStorage();
		builder.RegisterMsSqlDocumentDatabase(c => c.Resolve<MsSqlChangeLogIndexDatabaseProvider>().ConnectionInfo);
		// The index database gets its own SqlDocumentDatabase instance; the updaters are Lazy so
		// they are only built on first use.
		builder.Register(c => new SqlChangeLogIndexDatabase(
				new SqlDocumentDatabase(c.Resolve<MsSqlDocumentDatabaseProvider>(), c.Resolve<MsSqlSequence>()),
				c.Resolve<MsSqlDatabaseProvider>(),
				c.Resolve<ISqlChangeLogIndexDatabaseProvider>(),
				c.Resolve<Lazy<ChangeLogIndexUpdaters>>(),
				c.Resolve<ILogger<SqlChangeLogIndexDatabase>>()))
			.As<IChangeLogIndexDatabase>()
			.As<IDocumentDatabase>()
			.SingleInstance()
			.AsSelf();
		builder.RegisterType<MsSqlChangeLogIndexDatabaseProvider>().As<ISqlChangeLogIndexDatabaseProvider>().AsSelf().SingleInstance();

		builder.RegisterType<SqlChangeLogEntityReferenceCountIndexDatabase>()
			.As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount.IChangeLogEntityReferenceCountIndexDatabase>()
			.SingleInstance();
		builder.RegisterType<MsSqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
			.As<ISqlChangeLogEntityReferenceCountIndexDatabaseProvider>()
			.SingleInstance();

		builder.RegisterType<SqlChangeLogEntityKeyIndexDatabase>()
			.As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityKey.IChangeLogEntityKeyIndexDatabase>()
			.SingleInstance();
		builder.RegisterType<MsSqlChangeLogEntityKeyIndexDatabaseProvider>()
			.As<ISqlChangeLogEntityKeyIndexDatabaseProvider>()
			.SingleInstance();

		builder.RegisterType<SqlChangeLogEntityChangeByEntityIdIndexDatabase>()
			.As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId.IChangeLogEntityChangeByEntityIdIndexDatabase>()
			.SingleInstance();
		builder.RegisterType<MsSqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
			.As<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>()
			.SingleInstance();

		builder.RegisterType<SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
			.As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId.IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>()
			.SingleInstance();
		builder.RegisterType<MsSqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
			.As<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>()
			.SingleInstance();

		builder.RegisterType<SqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase>()
			.As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotEntitySequenceByEntityId.IChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase>()
			.SingleInstance();
		builder.RegisterType<MsSqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider>()
			.As<ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider>()
			.SingleInstance();

		builder.RegisterType<SqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase>()
			.As<Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotFirstDependentEntityByEntityId.IChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase>()
			.SingleInstance();
		builder.RegisterType<MsSqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider>()
			.As<ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider>()
			.SingleInstance();
	}
}
