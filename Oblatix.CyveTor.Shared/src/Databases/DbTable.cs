namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A table name with its columns, in the order in which row values are given.
/// </summary>
public sealed record DbTable(string Name, DbColumn[] Columns)
{
    public static DbTable Create(string name, params DbColumn[] columns) => new(name, columns);
}
