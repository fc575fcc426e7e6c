namespace Oblatix.CyveTor.Shared.DocumentDb.Sql;

public interface ISqlDocumentDatabaseConnectionInfoProvider
{
    SqlConnectionInfo ConnectionInfo { get; }
}
