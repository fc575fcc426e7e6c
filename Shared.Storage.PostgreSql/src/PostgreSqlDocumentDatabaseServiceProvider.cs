/*
 * Registers the services for a PostgreSQL-backed document database in Autofac, selected by the
 * attribute's PostgreSql and Document pair. Shared storage registration runs first. Each
 * registration is a single instance and reads the same connection info provider. The document
 * database, both caching factories and the core databases therefore target the same database.
 */
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;

namespace Shared.Storage.PostgreSql;

[DatabaseServiceProvider("PostgreSql", "Document")]
public class PostgreSqlDocumentDatabaseServiceProvider : IDatabaseServiceProvider
{
    public void RegisterServices(ContainerBuilder builder)
    {
        // Guarded inside, so repeating it for the same builder adds nothing.
        builder.RegisterPostgreSqlStorage();
        builder.RegisterPostgreSqlDocumentDatabase(c => c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo);
        builder.RegisterType<PostgreSqlDocumentDatabaseConnectionInfoProvider>()
            .SingleInstance();
        // Each registration calls CreateSqlDocumentDatabase itself, so the document database and
        // the two caching factories each get a separate SqlDocumentDatabase.
        builder
            .Register(c => new DocumentDatabase(
                c.Resolve<PostgreSqlDatabaseProvider>(),
                CreateSqlDocumentDatabase(c),
                c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
            .SingleInstance();
        builder
            .Register(
                c => new DocumentDatabaseWithCachingFactory(
                    CreateSqlDocumentDatabase(c),
                    c.Resolve<PostgreSqlDatabaseProvider>(),
                    c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
            .AsSelf()
            .As<ICacheThingsAsync>()
            .SingleInstance();
        // A second ICacheThingsAsync registration; resolving that service alone gives the last
        // one, while resolving all of them gives both factories.
        builder
            .Register(c => new SqlDocumentDatabaseWithCachingFactory(CreateSqlDocumentDatabase(c)))
            .AsSelf()
            .As<ICacheThingsAsync>()
            .SingleInstance();
        builder.Register(CreateSqlCoreDatabase).SingleInstance();
        builder.Register(CreateSqlCoreDocumentDatabase).SingleInstance();
    }

    private SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
    {
        return new(
            c.Resolve<PostgreSqlDocumentDatabaseProvider>(),
            c.Resolve<PostgreSqlSequence>());
    }

    /// <summary>
    /// Returns the pooled database, so core queries share the provider's pool for this connection
    /// info.
    /// </summary>
    private ISqlCoreDatabase CreateSqlCoreDatabase(IComponentContext c)
    {
        var provider = c.Resolve<PostgreSqlDatabaseProvider>();
        var connectionInfo = c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo;
        return provider.GetDatabase(connectionInfo);
    }

    private SqlCoreDocumentDatabase CreateSqlCoreDocumentDatabase(IComponentContext c)
    {
        // ISqlCoreDatabase resolves to the pooled database registered above.
        return new(
            c.Resolve<PostgreSqlDocumentDatabaseProvider>(),
            c.Resolve<PostgreSqlSequence>(),
            c.Resolve<ISqlCoreDatabase>());
    }
}
