namespace Oblatix.CyveTor.Shared.DocumentDb.Sql;

public class SqlDocumentDbVersionUpdater_1_0_14_0 : SqlDocumentDbVersionUpdater
{
    public SqlDocumentDbVersionUpdater_1_0_14_0() : base(new Version(1, 0, 14, 0))
    {
    }
}
