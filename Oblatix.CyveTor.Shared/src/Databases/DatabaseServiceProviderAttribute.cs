namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// Marks the IDatabaseServiceProvider of a provider ("PostgreSql", "MsSql", ...) and database type
/// ("Document", "Timeline", "ChangeLogIndex", "ActivityReport").
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class DatabaseServiceProviderAttribute(string provider, string databaseType) : Attribute
{
    public string Provider { get; } = provider;

    public string DatabaseType { get; } = databaseType;
}
