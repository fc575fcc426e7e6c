namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The global settings kept in a JSON file (settings.json). The file is read again when its time
/// or size changes; a missing file holds no settings. Written whole, as indented JSON.
/// </summary>
public class FileSettingsSource : ISettingsSourceUpdater
{
    private readonly object _sync = new();
    private DynamicSettings _settings = DynamicSettings.Empty;
    private (DateTime Time, long Length)? _stamp;

    public FileSettingsSource(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public DynamicSettings GetSettings(SettingsScope scope)
    {
        if (!scope.IsGlobal)
            return DynamicSettings.Empty;

        lock (_sync)
        {
            var file = new FileInfo(FilePath);
            (DateTime, long)? stamp = file.Exists ? (file.LastWriteTimeUtc, file.Length) : null;
            if (stamp != _stamp)
            {
                _settings = file.Exists ? new DynamicSettings(File.ReadAllText(FilePath)) : DynamicSettings.Empty;
                _stamp = stamp;
            }

            return _settings;
        }
    }

    public async Task SaveSettingsAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken)
    {
        if (!scope.IsGlobal)
            throw new NotSupportedException("The settings file holds the global settings only.");

        var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
        if (directory is not null)
            Directory.CreateDirectory(directory);

        // Written beside the file first, then moved over it, so a reader never sees half a file.
        var temporaryPath = FilePath + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, settings.Serialize(indented: true), cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, FilePath, overwrite: true);

        lock (_sync)
        {
            _settings = settings;
            var file = new FileInfo(FilePath);
            _stamp = (file.LastWriteTimeUtc, file.Length);
        }
    }
}
