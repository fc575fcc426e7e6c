using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage.FileSystem;

/// <summary>
/// The "LocalDisk" screenshot storage: a folder on this machine, "screenshots.dir" or, when that
/// is not set, "Screenshots" in the data folder. The folder is read from the settings on each
/// call, so a changed setting takes effect at once.
/// </summary>
public class LocalDiskScreenshotStorageProvider : IScreenshotStorageProvider
{
    public const string ProviderName = "LocalDisk";

    private readonly Func<string> _getRootDir;

    public LocalDiskScreenshotStorageProvider(GlobalAppSettings appSettings)
        : this(() => GetRootDir(appSettings.GetSnapshot()))
    {
    }

    public LocalDiskScreenshotStorageProvider(string rootDir)
        : this(() => rootDir)
    {
    }

    private LocalDiskScreenshotStorageProvider(Func<string> getRootDir)
    {
        _getRootDir = getRootDir;
    }

    public static string GetRootDir(IGlobalAppSettingsSnapshot snapshot)
    {
        var dir = snapshot.Get<string?>("screenshots.dir");
        return string.IsNullOrWhiteSpace(dir)
            ? Path.Combine(snapshot.DataDir(), "Screenshots")
            : Paths.ResolveApplicationPath(dir);
    }

    public Task<string[]> GetDirectoriesAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = GetFullPath(path);
        var names = Directory.Exists(fullPath)
            ? Directory.GetDirectories(fullPath).Select(d => Path.GetFileName(d)!).ToArray()
            : Array.Empty<string>();
        return Task.FromResult(names);
    }

    public Task<string[]> GetFilesAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = GetFullPath(path);
        var names = Directory.Exists(fullPath)
            ? Directory.GetFiles(fullPath).Select(f => Path.GetFileName(f)!).ToArray()
            : Array.Empty<string>();
        return Task.FromResult(names);
    }

    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken) =>
        Task.FromResult(File.Exists(GetFullPath(path)));

    public Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken) =>
        Task.FromResult<Stream>(new FileStream(GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920, useAsync: true));

    public async Task WriteAsync(string path, Stream content, CancellationToken cancellationToken)
    {
        var fullPath = GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Written to a temporary file first, so a reader never sees half a file.
        var temporaryPath = fullPath + ".tmp" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var file = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = GetFullPath(path);
        if (File.Exists(fullPath))
            File.Delete(fullPath);
        return Task.CompletedTask;
    }

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = GetFullPath(path);
        if (Directory.Exists(fullPath))
            Directory.Delete(fullPath, recursive: true);
        return Task.CompletedTask;
    }

    public Task<long> GetDirectorySizeAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = GetFullPath(path);
        long size = 0;
        if (Directory.Exists(fullPath))
        {
            foreach (var file in new DirectoryInfo(fullPath).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                size += file.Length;
            }
        }
        return Task.FromResult(size);
    }

    /// <summary>
    /// Paths that would lead out of the root ("..", rooted paths) are refused.
    /// </summary>
    private string GetFullPath(string path)
    {
        var root = Path.GetFullPath(_getRootDir());
        var relative = (path ?? string.Empty).Replace('\\', '/').Trim('/');
        var segments = relative.Length == 0 ? Array.Empty<string>() : relative.Split('/');
        if (segments.Any(s => s.Length == 0 || s == "." || s == ".." || s.Contains(':')))
            throw new ArgumentException("Invalid screenshot storage path: " + path, nameof(path));
        return segments.Length == 0 ? root : Path.Combine(new[] { root }.Concat(segments).ToArray());
    }
}
