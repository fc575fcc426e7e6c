namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// The core database.
/// </summary>
public interface ISqlCoreDatabase : ISqlDatabase
{
}
