namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// The folder for temporary export files (under the system temp folder, "CyveTor/Exports"); files
/// older than a day are removed when the folder is made sure of.
/// </summary>
public class TempFileHandler
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    public TempFileHandler() : this(Path.Combine(Path.GetTempPath(), "CyveTor", "Exports"))
    {
    }

    public TempFileHandler(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    public void EnsureTempDirectoryExists()
    {
        System.IO.Directory.CreateDirectory(Directory);
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory))
        {
            try
            {
                if (DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(file) > MaxAge)
                    System.IO.File.Delete(file);
            }
            catch (IOException)
            {
                // A file still being read is removed on a later call.
            }
        }
    }

    /// <summary>
    /// The full path of a file in the temp folder; only the file name part of the argument is used.
    /// </summary>
    public string GetFullPath(string fileName) => Path.Combine(Directory, Path.GetFileName(fileName));
}
