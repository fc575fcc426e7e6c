using System;
using Autofac;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DatabaseRegistry;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;
using Oblatix.CyveTor.Shared.Reporting.CategoryReporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.EnvironmentReporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.TeamReporting.Sql;
using Oblatix.CyveTor.Shared.Reporting.UserReporting.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Microsoft.Extensions.Logging;
using Shared.Storage.MsSql.DocumentDb;
using Shared.Storage.MsSql.Reporting.ActivityReport.Updaters;
using Shared.Storage.MsSql.Reporting.CategoryReporting;
using Shared.Storage.MsSql.Reporting.EnvironmentReporting;
using Shared.Storage.MsSql.Reporting.TeamReporting;
using Shared.Storage.MsSql.Reporting.UserReporting;
using Shared.Storage.MsSql.Sequences;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
    /// <summary>
    /// The attribute tags this provider with the storage kind "MsSql" and the database
    /// "ActivityReport".
    /// </summary>
    [DatabaseServiceProvider("MsSql", "ActivityReport")]
    public class MsSqlActivityReportDatabaseServiceProvider : IDatabaseServiceProvider
    {
        /// <summary>
        /// Created once for each provider instance and handed to every SqlActivityReportDatabase
        /// this provider builds, so the entity report cache is shared rather than made again on
        /// each resolution.
        /// </summary>
        private readonly Lazy<SqlEntityReportCache> _entityReportCache = new(() => new SqlEntityReportCache());
        
        public void RegisterServices(ContainerBuilder builder)
        {
            // Registers the common MsSql services, such as MsSqlDatabaseProvider and
            // MsSqlSequence, which the factory below resolves.
            builder.RegisterMsSqlStorage();
            // The connection is looked up when the service is resolved, not now, so it does not
            // matter that ISqlActivityReportDatabaseProvider is registered further down.
            builder.RegisterMsSqlDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo);

            // Also registered as itself because the activity report factory resolves it by
            // concrete type.
            builder.RegisterType<SqlReportingDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();

            // Built with a lambda because several arguments are new objects rather than container
            // services: each per-area provider gets the same TablePrefix, and a separate
            // SqlDocumentDatabase is created here. Because this is also registered as
            // IDocumentDatabase, a single IDocumentDatabase resolves to the registration made last
            // (Autofac's default), and an enumerable resolution returns both.
            builder.Register(c => new SqlActivityReportDatabase(
                    c.Resolve<MsSqlDatabaseProvider>(),
                    c.Resolve<ISqlActivityReportDatabaseProvider>(),
                    new MsSqlEntityReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlEnvironmentReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlUserReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlTeamReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlCategoryReportDatabaseProvider(MsSqlActivityReportDatabaseProvider.TablePrefix),
                    c.Resolve<IDatabaseRegistryTable>(),
                    c.Resolve<MsSqlSequence>(),
                    c.Resolve<SqlReportingDatabase>(),
                    new SqlDocumentDatabase(c.Resolve<MsSqlDocumentDatabaseProvider>(), c.Resolve<MsSqlSequence>()),
                    _entityReportCache.Value,
                    c.Resolve<SqlActivityReportCache>(),
                    c.Resolve<Lazy<CommonReportingQueries>>(),
                    c.Resolve<ITenantAccessor>(),
                    c.Resolve<IObserver<ReportDeleted>>(),
                    c.Resolve<ILogger<SqlActivityReportDatabase>>(),
                    c.Resolve<ILogger<SqlEntityReportDatabase>>()))
                .As<IActivityReportDatabase>().As<IDocumentDatabase>().SingleInstance();

            // The single provider instance serves both as itself and as the interface the
            // connection lookups above use.
            builder.RegisterType<MsSqlActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>().SingleInstance();

            builder.RegisterMsSqlDatabaseUpdater(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo, "ActivityReport",
                new SqlScriptDatabaseVersionUpdater(new Version("1.0.0.0"), 
                    (EntityReportDbScripts.V1_0_0_0 + ActivityReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", "Ar_"), null),
                new SqlScriptDatabaseVersionUpdater(new Version("1.0.1.0"),
                    null, ActivityReportDbScripts.V1_0_1_0.Replace("{tablePrefix}", "Ar_")),
                new SqlScriptDatabaseVersionUpdater(new Version("2.0.0.0"),
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Gr_") +
                    ActivityReportDbScripts.V1_0_0_0_GroupReportDrop.Replace("{tablePrefix}", "Gr_") +
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V1_0_1_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    EntityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    EnvironmentReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    UserReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    TeamReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    CategoryReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_"),
                    null,
                    // Registry entries for the dropped group reports are removed in the same step.
                    "delete from Registry where RegistryKey like 'Database/GroupReport%'"),
                new MsSqlActivityReportDbVersionUpdater_2_1_0_0(ActivityReportDbScripts.V2_1_0_0.Replace("{tablePrefix}", "Ar_")),
                new MsSqlActivityReportDbVersionUpdater_2_2_0_0(ActivityReportDbScripts.V2_2_0_0.Replace("{tablePrefix}", "Ar_")),
                new MsSqlActivityReportDbVersionUpdater_2_3_0_0(ActivityReportDbScripts.V2_3_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqlActivityReportDbVersionUpdater_2_3_1_0("[Key]"),
                new MsSqlActivityReportDbVersionUpdater_2_4_0_0(ActivityReportDbScripts.V2_4_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqlActivityReportDbVersionUpdater_2_4_1_0(),
                new SqlActivityReportDbVersionUpdater_2_4_2_0("[Key]"),
                new MsSqlActivityReportDbVersionUpdater_2_5_0_0(ActivityReportDbScripts.V2_5_0_0.Replace("{tablePrefix}", "Ar_")),
                new MsSqlActivityReportDbVersionUpdater_2_6_0_0("[Key]", ActivityReportDbScripts.V2_6_0_0.Replace("{tablePrefix}", "Ar_")));
        }
    }
}
