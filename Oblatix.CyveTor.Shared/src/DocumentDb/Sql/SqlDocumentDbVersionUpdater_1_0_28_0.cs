namespace Oblatix.CyveTor.Shared.DocumentDb.Sql;

public class SqlDocumentDbVersionUpdater_1_0_28_0 : SqlDocumentDbVersionUpdater
{
    public SqlDocumentDbVersionUpdater_1_0_28_0() : base(new Version(1, 0, 28, 0))
    {
    }
}
