/*
 * Registers with Autofac the PostgreSQL services behind the ActivityReport database and the chain
 * of schema updaters for it. SqlActivityReportDatabase is built by hand. Its per-area providers
 * share one table prefix, and its other parts are resolved from the container. It is exposed as
 * IActivityReportDatabase and as IDocumentDatabase. Connection info is read from
 * ISqlActivityReportDatabaseProvider only when a service is resolved, so the order of the
 * registrations below does not matter.
 */
using System;
using System.Threading;
using Autofac;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DatabaseRegistry;
using Oblatix.CyveTor.Shared.Databases;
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
using Microsoft.Extensions.Logging;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters;
using Shared.Storage.PostgreSql.Reporting.CategoryReporting;
using Shared.Storage.PostgreSql.Reporting.EnvironmentReporting;
using Shared.Storage.PostgreSql.Reporting.TeamReporting;
using Shared.Storage.PostgreSql.Reporting.UserReporting;
using Shared.Storage.PostgreSql.Sequences;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport;

[DatabaseServiceProvider("PostgreSql", "ActivityReport")]
public class PostgreSqlActivityReportDatabaseServiceProvider : IDatabaseServiceProvider
{
    /// <summary>
    /// Created on first use and then reused, so every SqlActivityReportDatabase this provider
    /// instance builds shares one SqlEntityReportCache, even across several containers.
    /// </summary>
    private readonly Lazy<SqlEntityReportCache> _entityReportCache = new(() => new SqlEntityReportCache());

    public void RegisterServices(ContainerBuilder builder)
    {
        builder.RegisterPostgreSqlStorage();
        // The lambda runs at resolve time, so the activity-report provider can be registered
        // further down.
        builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo);
        // This and the registration below both expose IDocumentDatabase, so resolving all
        // IDocumentDatabase registrations yields both.
        builder.RegisterType<SqlReportingDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        // With SingleInstance this factory runs once per container. The five area providers and
        // the SqlDocumentDatabase are created inside it with the same TablePrefix.
        // PostgreSqlSequence is resolved twice, once for the report database and once for the
        // document database it wraps.
        builder
            .Register(c =>
                new SqlActivityReportDatabase(
                    c.Resolve<PostgreSqlDatabaseProvider>(),
                    c.Resolve<ISqlActivityReportDatabaseProvider>(),
                    new PostgreSqlEntityReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlEnvironmentReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlUserReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlTeamReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                    new SqlCategoryReportDatabaseProvider(PostgreSqlActivityReportDatabaseProvider.TablePrefix),
                    c.Resolve<IDatabaseRegistryTable>(),
                    c.Resolve<PostgreSqlSequence>(),
                    c.Resolve<SqlReportingDatabase>(),
                    new SqlDocumentDatabase(c.Resolve<PostgreSqlDocumentDatabaseProvider>(), c.Resolve<PostgreSqlSequence>()),
                    _entityReportCache.Value,
                    c.Resolve<SqlActivityReportCache>(),
                    c.Resolve<Lazy<CommonReportingQueries>>(),
                    c.Resolve<ITenantAccessor>(),
                    c.Resolve<IObserver<ReportDeleted>>(),
                    c.Resolve<ILogger<SqlActivityReportDatabase>>(),
                    c.Resolve<ILogger<SqlEntityReportDatabase>>()))
            .As<IActivityReportDatabase>()
            .As<IDocumentDatabase>()
            .SingleInstance();

        // A single instance means the report database, the document database and the updater all
        // read ConnectionInfo from the same object.
        builder.RegisterType<PostgreSqlActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>()
            .SingleInstance();

        builder.RegisterPostgreSqlDatabaseUpdater(
            c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo,
            "ActivityReport",
            new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), (EntityReportDbScripts.V1_0_0_0 + ActivityReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", PostgreSqlActivityReportDatabaseProvider.TablePrefix)),
            new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 1, 0), null, ActivityReportDbScripts.V1_0_1_0.Replace("{tablePrefix}", PostgreSqlActivityReportDatabaseProvider.TablePrefix)),
            new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0), // GroupReport => ActivityReport, "Gr=>Ar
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
                // After the tables are recreated, the registry entries under "Database/GroupReport"
                // (the old report database's versions) are deleted.
                "delete from Registry where RegistryKey like 'Database/GroupReport%'"),
            new PostgreSqlActivityReportDbVersionUpdater_2_1_0_0(ActivityReportDbScripts.V2_1_0_0.Replace("{tablePrefix}", "Ar_")),
            new PostgreSqlActivityReportDbVersionUpdater_2_2_0_0(ActivityReportDbScripts.V2_2_0_0.Replace("{tablePrefix}", "Ar_")),
            new PostgreSqlActivityReportDbVersionUpdater_2_3_0_0(ActivityReportDbScripts.V2_3_0_0.Replace("{tablePrefix}", "Ar_")),
            new SqlActivityReportDbVersionUpdater_2_3_1_0("Key"),
            new PostgreSqlActivityReportDbVersionUpdater_2_4_0_0(ActivityReportDbScripts.V2_4_0_0.Replace("{tablePrefix}", "Ar_")),
            new SqlActivityReportDbVersionUpdater_2_4_1_0(),
            new SqlActivityReportDbVersionUpdater_2_4_2_0("Key"),
            new PostgreSqlActivityReportDbVersionUpdater_2_5_0_0(ActivityReportDbScripts.V2_5_0_0.Replace("{tablePrefix}", "Ar_")),
            new PostgreSqlActivityReportDbVersionUpdater_2_6_0_0("Key", ActivityReportDbScripts.V2_6_0_0.Replace("{tablePrefix}", "Ar_")));
    }
}
