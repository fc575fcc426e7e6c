using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb;
using Shared.Storage.MsSql.DocumentDb;
using Shared.Storage.MsSql.Sequences;

namespace Shared.Storage.MsSql;

/// <summary>
/// Selected by the "MsSql" and "Document" pair: the document database on SQL Server, as
/// PostgreSqlDocumentDatabaseServiceProvider does it on PostgreSQL.
/// </summary>
[DatabaseServiceProvider("MsSql", "Document")]
public class MsSqlDocumentDatabaseServiceProvider : IDatabaseServiceProvider
{
    public void RegisterServices(ContainerBuilder builder)
    {
        builder.RegisterMsSqlStorage();
        builder.RegisterMsSqlDocumentDatabase(c => c.Resolve<MsSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo);
        builder.RegisterType<MsSqlDocumentDatabaseConnectionInfoProvider>().SingleInstance();
        builder
            .Register(c => new DocumentDatabase(
                c.Resolve<MsSqlDatabaseProvider>(),
                CreateSqlDocumentDatabase(c),
                c.Resolve<MsSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
            .SingleInstance();
        builder
            .Register(c => new DocumentDatabaseWithCachingFactory(
                CreateSqlDocumentDatabase(c),
                c.Resolve<MsSqlDatabaseProvider>(),
                c.Resolve<MsSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
            .AsSelf()
            .As<ICacheThingsAsync>()
            .SingleInstance();
        builder
            .Register(c => new SqlDocumentDatabaseWithCachingFactory(CreateSqlDocumentDatabase(c)))
            .AsSelf()
            .As<ICacheThingsAsync>()
            .SingleInstance();
        builder.Register(c => (ISqlCoreDatabase)c.Resolve<MsSqlDatabaseProvider>().GetDatabase(
            c.Resolve<MsSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo)).SingleInstance();
        builder.Register(c => new SqlCoreDocumentDatabase(
            c.Resolve<MsSqlDocumentDatabaseProvider>(),
            c.Resolve<MsSqlSequence>(),
            c.Resolve<ISqlCoreDatabase>())).SingleInstance();
    }

    private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
    {
        return new SqlDocumentDatabase(c.Resolve<MsSqlDocumentDatabaseProvider>(), c.Resolve<MsSqlSequence>());
    }
}
