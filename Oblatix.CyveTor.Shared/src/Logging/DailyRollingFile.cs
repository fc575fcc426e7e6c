using System.Globalization;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// A text file written by lines, one file a day: "name-yyyy-MM-dd.ext" beside the given path.
/// Files older than <c>keepDays</c> days are deleted when a new day's file is opened.
/// </summary>
public sealed class DailyRollingFile : IDisposable
{
    private readonly object _sync = new();
    private readonly string _directory;
    private readonly string _name;
    private readonly string _extension;
    private readonly int _keepDays;
    private readonly Func<DateTime> _now;
    private DateOnly _day;
    private StreamWriter? _writer;

    public DailyRollingFile(string filePath, int keepDays, Func<DateTime>? now)
    {
        var fullPath = Path.GetFullPath(filePath);
        _directory = Path.GetDirectoryName(fullPath)!;
        _name = Path.GetFileNameWithoutExtension(fullPath);
        _extension = Path.GetExtension(fullPath) is { Length: > 0 } extension ? extension : ".log";
        _keepDays = Math.Max(1, keepDays);
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// The file of the current day.
    /// </summary>
    public string CurrentFilePath => GetFilePath(DateOnly.FromDateTime(_now()));

    public void WriteLine(string line)
    {
        lock (_sync)
        {
            var today = DateOnly.FromDateTime(_now());
            if (_writer is null || today != _day)
            {
                _writer?.Dispose();
                Directory.CreateDirectory(_directory);
                _writer = new StreamWriter(new FileStream(GetFilePath(today), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                _day = today;
                DeleteOldFiles(today);
            }

            _writer.WriteLine(line);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private string GetFilePath(DateOnly day) =>
        Path.Combine(_directory, _name + "-" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + _extension);

    private void DeleteOldFiles(DateOnly today)
    {
        var oldest = today.AddDays(-_keepDays + 1);
        foreach (var file in Directory.EnumerateFiles(_directory, _name + "-*" + _extension))
        {
            var datePart = Path.GetFileNameWithoutExtension(file)[(_name.Length + 1)..];
            if (DateOnly.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) && day < oldest)
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
