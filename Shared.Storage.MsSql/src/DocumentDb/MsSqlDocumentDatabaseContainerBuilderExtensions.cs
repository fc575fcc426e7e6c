/*
 * Registers what the SQL Server document database needs in an Autofac builder: the shared storage
 * services, sequences, the SQL-generating document provider, and a database updater named Document
 * with its ordered chain of schema updaters. The caller's delegate chooses, from the component
 * context, the connection info that the sequence and updater registrations use.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Shared.Storage.MsSql.Sequences;

namespace Shared.Storage.MsSql.DocumentDb
{
    public static class MsSqlDocumentDatabaseContainerBuilderExtensions
    {
        /// <summary>
        /// Static and shared across all calls, this set records which builders already hold
        /// MsSqlDocumentDatabaseProvider. Calling the method twice on one builder registers the
        /// provider once, while each new builder gets its own registration.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterMsSqlDocumentDatabase(
            this ContainerBuilder builder,
            System.Func<IComponentContext, SqlConnectionInfo> getConnectionInfo)
        {
            // This call and the sequence registration below run on every call, whatever the set
            // holds.
            MsSqlContainerBuilderExtensions.RegisterMsSqlStorage(builder);

            MsSqlSequenceContainerBuilderExtensions.RegisterMsSqlSequence(builder, getConnectionInfo);

            if (_registeredBuilders.Add(builder))
            {
                // SingleInstance makes the container hand out one provider instance.
                builder.RegisterType<MsSqlDocumentDatabaseProvider>().SingleInstance();
            }

            MsSqlContainerBuilderExtensions.RegisterMsSqlDatabaseUpdater(
                builder,
                getConnectionInfo,
                "Document",
                new ISqlDatabaseVersionUpdater[]
                {
                    new SqlScriptDatabaseVersionUpdater(
                        new Version(1, 0, 0, 0),
                        DocumentDbScripts.V1_0_0_0,
                        null,
                        null),
                    new SqlDocumentDbVersionUpdater_1_0_1_0("[Key]"),
                    new SqlScriptDatabaseVersionUpdater(
                        new Version(1, 0, 2, 0),
                        null,
                        DocumentDbScripts.V1_0_2_0,
                        null),
                    new SqlDocumentDbVersionUpdater_1_0_3_0("[Key]"),
                    new SqlScriptDatabaseVersionUpdater(
                        new Version(1, 0, 4, 0),
                        null,
                        DocumentDbScripts.V1_0_4_0,
                        null),
                    new SqlDocumentDbVersionUpdater_1_0_6_0("Key"),
                    new SqlDocumentDbVersionUpdater_1_0_9_0("Key"),
                    new SqlDocumentDbVersionUpdater_1_0_10_0(),
                    new SqlDocumentDbVersionUpdater_1_0_11_0(),
                    new SqlDocumentDbVersionUpdater_1_0_13_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_14_0(),
                    new SqlDocumentDbVersionUpdater_1_0_15_0(),
                    new SqlDocumentDbVersionUpdater_1_0_16_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_17_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_18_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_19_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_20_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_21_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_22_0(),
                    new SqlDocumentDbVersionUpdater_1_0_23_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_24_0(),
                    new SqlDocumentDbVersionUpdater_1_0_25_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_26_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_27_0(),
                    new SqlDocumentDbVersionUpdater_1_0_28_0(),
                    new SqlDocumentDbVersionUpdater_1_0_29_0(),
                    new SqlDocumentDbVersionUpdater_1_0_30_0("[Key]"),
                    new SqlDocumentDbVersionUpdater_1_0_31_0()
                });
        }
    }
}
