/*
 * Registers the PostgreSQL document store with an Autofac builder. Each call registers storage,
 * sequences and the updater chain for the "Document" database. The static set remembers each
 * builder that has been seen. That set ensures PostgreSqlDocumentDatabaseProvider is registered as
 * a single instance only once per builder, even when this method is called more than once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Autofac;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DatabaseRegistry;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Logging;
using Npgsql;
using Shared.Storage.PostgreSql.DatabaseRegistry;
using Shared.Storage.PostgreSql.Sequences;

namespace Shared.Storage.PostgreSql.DocumentDb;

public static class PostgreSqlDocumentDatabaseContainerBuilderExtensions
{
	/// <summary>
	/// Static and shared by all callers, so it keeps each builder seen during the process's
	/// lifetime.
	/// </summary>
	private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

	public static void RegisterPostgreSqlDocumentDatabase(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo)
	{
		builder.RegisterPostgreSqlStorage();
		builder.RegisterPostgreSqlSequence(getConnectionInfo);
		// HashSet.Add returns false for a builder already present, which skips a second singleton
		// registration of the provider.
		if (_registeredBuilders.Add(builder))
		{
			builder.RegisterType<PostgreSqlDocumentDatabaseProvider>().SingleInstance();
		}
		builder.RegisterPostgreSqlDatabaseUpdater(getConnectionInfo, "Document", new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), DocumentDbScripts.V1_0_0_0, null), new SqlDocumentDbVersionUpdater_1_0_1_0("Key"), new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 2, 0), null, DocumentDbScripts.V1_0_2_0), new SqlDocumentDbVersionUpdater_1_0_3_0("Key"), new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 4, 0), null, DocumentDbScripts.V1_0_4_0), new SqlDocumentDbVersionUpdater_1_0_6_0("Key"), new SqlDocumentDbVersionUpdater_1_0_9_0("Key"), new SqlDocumentDbVersionUpdater_1_0_10_0(), new SqlDocumentDbVersionUpdater_1_0_11_0(), new SqlDocumentDbVersionUpdater_1_0_13_0("Key"), new SqlDocumentDbVersionUpdater_1_0_14_0(), new SqlDocumentDbVersionUpdater_1_0_15_0(), new SqlDocumentDbVersionUpdater_1_0_16_0("Key"), new SqlDocumentDbVersionUpdater_1_0_17_0("Key"), new SqlDocumentDbVersionUpdater_1_0_18_0("Key"), new SqlDocumentDbVersionUpdater_1_0_19_0("Key"), new SqlDocumentDbVersionUpdater_1_0_20_0("Key"), new SqlDocumentDbVersionUpdater_1_0_21_0("Key"), new SqlDocumentDbVersionUpdater_1_0_22_0(), new SqlDocumentDbVersionUpdater_1_0_23_0("Key"), new SqlDocumentDbVersionUpdater_1_0_24_0(), new SqlDocumentDbVersionUpdater_1_0_25_0("Key"), new SqlDocumentDbVersionUpdater_1_0_26_0("Key"), new SqlDocumentDbVersionUpdater_1_0_27_0(), new SqlDocumentDbVersionUpdater_1_0_28_0(), new SqlDocumentDbVersionUpdater_1_0_29_0(), new SqlDocumentDbVersionUpdater_1_0_30_0("Key"), new SqlDocumentDbVersionUpdater_1_0_31_0());
	}
}
