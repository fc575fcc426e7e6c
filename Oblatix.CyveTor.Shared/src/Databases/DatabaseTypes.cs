namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// The databases the server uses; each has its own connection settings.
/// </summary>
public static class DatabaseTypes
{
    /// <summary>
    /// Documents, sequences, timelines and change-log indexes: setting "database.connectionString".
    /// </summary>
    public const string Core = "Core";

    /// <summary>
    /// Activity reports: setting "reporting.database.connectionString", or the core one when unset.
    /// </summary>
    public const string Reporting = "Reporting";
}
