namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Typed reads of the shared settings keys.
/// </summary>
public static class GlobalAppSettingsSnapshotExtensions
{
    /// <summary>
    /// The data folder ("paths.dataDir"; a relative path is taken from the application folder),
    /// by default "Data" in the application folder.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
        Paths.ResolveApplicationPath(snapshot.Get<string?>("paths.dataDir") ?? "Data");

    /// <summary>
    /// The logs folder ("paths.logsDir"; a relative path is taken from the application folder),
    /// by default "Logs" in the application folder.
    /// </summary>
    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) =>
        Paths.ResolveApplicationPath(snapshot.Get<string?>("paths.logsDir") ?? "Logs");

    /// <summary>
    /// The storage provider ("database.provider": PostgreSql, MsSql, ...), or null when none is
    /// configured.
    /// </summary>
    public static string? GetDatabaseProvider(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("database.provider") is { Length: > 0 } provider ? provider : null;
}
