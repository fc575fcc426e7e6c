using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

public static class SqlConnectionInfoSettingsExtensions
{
    /// <summary>
    /// The connection of a database type from the settings: "database.*" for the core database and
    /// "reporting.database.*" for reporting, which falls back to the core values it leaves unset.
    /// Keys: provider, connectionString, connectionPool.{maxConnections, maxConnectionIdleTimeSeconds,
    /// maxConnectionAgeSeconds}.
    /// </summary>
    public static SqlConnectionInfo GetConnectionInfo(this IGlobalAppSettingsSnapshot settings, string databaseType)
    {
        var prefix = databaseType == DatabaseTypes.Reporting ? "reporting.database." : "database.";
        string? Read(string name) => settings.Get<string?>(prefix + name) is { Length: > 0 } value
            ? value
            : settings.Get<string?>("database." + name);
        int? ReadInt(string name) => int.TryParse(Read(name), out var value) ? value : null;
        TimeSpan? ReadSeconds(string name) => ReadInt(name) is { } seconds ? TimeSpan.FromSeconds(seconds) : null;

        return new SqlConnectionInfo(
            databaseType,
            Read("provider"),
            Read("connectionString"),
            databaseType,
            new SqlConnectionPoolInfo(
                databaseType,
                ReadInt("connectionPool.maxConnections"),
                ReadSeconds("connectionPool.maxConnectionIdleTimeSeconds"),
                ReadSeconds("connectionPool.maxConnectionAgeSeconds")));
    }
}
