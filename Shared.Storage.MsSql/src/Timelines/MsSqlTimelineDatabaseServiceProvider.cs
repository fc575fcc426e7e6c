/*
 * Registers the SQL Server timeline storage in an Autofac container: the timeline provider, a
 * change-log cache, one SqlTimelineDatabase built from them, and the updater for the Timeline
 * schema. The provider's Core connection info feeds both the document database and the updater, so
 * all of them share one connection setting.
 */
namespace Shared.Storage.MsSql.Timelines;

using System;
using Autofac;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Sql;
using Shared.Storage.MsSql.DocumentDb;

[DatabaseServiceProvider("MsSql", "Timeline")]
public class MsSqlTimelineDatabaseServiceProvider : IDatabaseServiceProvider
{
	public void RegisterServices(ContainerBuilder builder)
	{
		builder.RegisterMsSqlStorage();
		builder.RegisterMsSqlDocumentDatabase(c => c.Resolve<MsSqlTimelineDatabaseProvider>().ConnectionInfo);
		// Registers the provider as its own type as well as the interface so the connection
		// lambdas can resolve the concrete class. With SingleInstance, its constructor's
		// connection check runs once per container.
		builder.RegisterType<MsSqlTimelineDatabaseProvider>().As<ISqlTimelineDatabaseProvider>().AsSelf().SingleInstance();
		builder.RegisterType<ChangeLogCache>().SingleInstance();
		// Creates one instance that serves the timeline, document database and cache interfaces,
		// so whichever interface is resolved, callers share that object and its ChangeLogCache.
		builder.Register(c => new SqlTimelineDatabase(
				c.Resolve<Oblatix.CyveTor.Shared.AppSettings.IGlobalAppSettingsSnapshot>(),
				c.Resolve<MsSqlDatabaseProvider>(),
				c.Resolve<ISqlTimelineDatabaseProvider>(),
				CreateSqlDocumentDatabase(c),
				c.Resolve<ChangeLogCache>(),
				c.Resolve<Shared.Storage.MsSql.Sequences.MsSqlSequence>()))
			.As<ITimelineDatabase>()
			.As<IDocumentDatabase>()
			.As<Oblatix.CyveTor.Shared.ICacheThingsAsync>()
			.SingleInstance();
		builder.RegisterMsSqlDatabaseUpdater(
			c => c.Resolve<MsSqlTimelineDatabaseProvider>().ConnectionInfo,
			"Timeline",
			new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0)),
			new SqlTimelineVersionUpdater_1_0_1_0("[Key]", false),
			new SqlTimelineVersionUpdater_1_0_2_0());
	}

	/// <summary>
	/// Builds a new SqlDocumentDatabase on every call; because the registration above is a
	/// singleton, this runs once per container.
	/// </summary>
	private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c) =>
		new SqlDocumentDatabase(
			c.Resolve<MsSqlDocumentDatabaseProvider>(),
			c.Resolve<Shared.Storage.MsSql.Sequences.MsSqlSequence>());
}
