namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Where capture files are kept. Paths are relative to the storage's root and use '/' between
/// folders ("" is the root). Missing folders read as empty.
/// </summary>
public interface IScreenshotStorageProvider
{
    /// <summary>The names of the folders in the folder.</summary>
    Task<string[]> GetDirectoriesAsync(string path, CancellationToken cancellationToken);

    /// <summary>The names of the files in the folder.</summary>
    Task<string[]> GetFilesAsync(string path, CancellationToken cancellationToken);

    Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken);

    /// <summary>Opens a file to read; throws FileNotFoundException when it is missing.</summary>
    Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken);

    /// <summary>Writes a file, replacing one of the same name and creating its folders.</summary>
    Task WriteAsync(string path, Stream content, CancellationToken cancellationToken);

    /// <summary>Deletes a file; a missing file is no error.</summary>
    Task DeleteFileAsync(string path, CancellationToken cancellationToken);

    /// <summary>Deletes a folder with all it holds; a missing folder is no error.</summary>
    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken);

    /// <summary>The bytes taken by the files in the folder and its subfolders.</summary>
    Task<long> GetDirectorySizeAsync(string path, CancellationToken cancellationToken);
}
