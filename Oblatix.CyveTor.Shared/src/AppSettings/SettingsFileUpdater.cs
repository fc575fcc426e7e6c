namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Reads and writes the settings file itself (settings.json in <see cref="Paths.ApplicationDir"/>),
/// without defaults or database settings: used by the setup wizard for the keys that must be known
/// before the database (port, protocol, sign-in type, database connection).
/// </summary>
public class SettingsFileUpdater
{
    private readonly GlobalAppSettings _fileSettings;

    public SettingsFileUpdater()
        : this(Path.Combine(Paths.ApplicationDir, GlobalAppSettings.SettingsFileName))
    {
    }

    public SettingsFileUpdater(string filePath)
    {
        FilePath = filePath;
        _fileSettings = new GlobalAppSettings(DynamicSettings.Empty);
        _fileSettings.SetSourceUpdater(new FileSettingsSource(filePath));
    }

    public string FilePath { get; }

    public IGlobalAppSettingsSnapshot GetSnapshot() => _fileSettings.GetSnapshotForGlobalScope();

    /// <summary>
    /// An updater whose commit writes the file.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        _fileSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
}
