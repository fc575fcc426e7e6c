using System;
using System.Collections.Generic;
using Autofac;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Sequences;

namespace Shared.Storage.MsSql.Sequences
{
    /// <summary>
    /// Autofac registration for the sequence store and its schema updater.
    /// </summary>
    public static class MsSqlSequenceContainerBuilderExtensions
    {
        /// <summary>
        /// Tracks builders already set up, so storage and the MsSqlSequence singleton are
        /// registered once per builder even if this is called repeatedly.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterMsSqlSequence(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo)
        {
            if (_registeredBuilders.Add(builder))
            {
                builder.RegisterMsSqlStorage();
                builder.RegisterType<MsSqlSequence>().SingleInstance();
            }

            // This runs on every call, outside the once-per-builder guard. It registers the
            // "Sequence" schema at version 1.0.0.0.
            builder.RegisterMsSqlDatabaseUpdater(getConnectionInfo, "Sequence",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SequenceScripts.V1_0_0_0));
        }
    }
}
