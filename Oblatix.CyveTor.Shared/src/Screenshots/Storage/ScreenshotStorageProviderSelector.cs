namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// The server's screenshot storage: passes every call to the provider that
/// <see cref="ScreenshotStorageConfigurationService"/> chose at startup.
/// </summary>
public class ScreenshotStorageProviderSelector : IScreenshotStorageProvider
{
    private volatile IScreenshotStorageProvider? _current;
    private volatile string? _currentName;

    public string? CurrentName => _currentName;

    public IScreenshotStorageProvider Current =>
        _current ?? throw new InvalidOperationException("The screenshot storage has not been configured yet.");

    public void Select(string name, IScreenshotStorageProvider provider)
    {
        if (ReferenceEquals(provider, this))
            throw new ArgumentException("The selector cannot select itself.", nameof(provider));
        _current = provider;
        _currentName = name;
    }

    public Task<string[]> GetDirectoriesAsync(string path, CancellationToken cancellationToken) => Current.GetDirectoriesAsync(path, cancellationToken);

    public Task<string[]> GetFilesAsync(string path, CancellationToken cancellationToken) => Current.GetFilesAsync(path, cancellationToken);

    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken) => Current.FileExistsAsync(path, cancellationToken);

    public Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken) => Current.OpenReadAsync(path, cancellationToken);

    public Task WriteAsync(string path, Stream content, CancellationToken cancellationToken) => Current.WriteAsync(path, content, cancellationToken);

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) => Current.DeleteFileAsync(path, cancellationToken);

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) => Current.DeleteDirectoryAsync(path, cancellationToken);

    public Task<long> GetDirectorySizeAsync(string path, CancellationToken cancellationToken) => Current.GetDirectorySizeAsync(path, cancellationToken);
}
