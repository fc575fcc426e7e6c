using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Typed reads of the shared settings keys.
/// </summary>
public static class GlobalAppSettingsSnapshotExtensions
{
    public const string DefaultEnvironmentId = "5e6e7c1a-2f04-4c1b-9d3e-0c7e5a1f0001";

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

    /// <summary>
    /// Whether every user is a tenant of their own ("multitenancy.enabled", default false).
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<bool?>("multitenancy.enabled") ?? false;

    /// <summary>
    /// This server's environment id ("environment.environmentId"); the same fixed id on every
    /// server unless set, so the server's own timelines keep their environment.
    /// </summary>
    public static string GetEnvironmentEnvironmentId(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("environment.environmentId") is { Length: > 0 } id ? id : DefaultEnvironmentId;

    /// <summary>
    /// The device name of this server ("environment.deviceName"), or null when none is set.
    /// </summary>
    public static string? GetEnvironmentDeviceName(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("environment.deviceName") is { Length: > 0 } name ? name : null;

    /// <summary>
    /// This server's environment: its id and device name (the machine's name when none is set).
    /// </summary>
    public static EnvironmentSettings GetEnvironment(this IGlobalAppSettingsSnapshot snapshot) =>
        new(snapshot.GetEnvironmentEnvironmentId(), snapshot.GetEnvironmentDeviceName() ?? Environment.MachineName);

    public static SystemEnvironment GetCurrentSystemEnvironment(this IGlobalAppSettingsSnapshot snapshot) =>
        SystemEnvironment.CreateCurrent(SystemInfo.Current, snapshot.GetEnvironment());
}
