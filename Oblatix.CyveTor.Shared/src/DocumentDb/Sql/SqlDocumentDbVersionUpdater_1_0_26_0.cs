namespace Oblatix.CyveTor.Shared.DocumentDb.Sql;

public class SqlDocumentDbVersionUpdater_1_0_26_0 : SqlDocumentDbVersionUpdater
{
    public SqlDocumentDbVersionUpdater_1_0_26_0(string keyColumn) : base(new Version(1, 0, 26, 0), keyColumn)
    {
    }
}
