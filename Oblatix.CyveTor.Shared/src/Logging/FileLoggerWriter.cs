using System.Globalization;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// Writes the application log to a daily file in the logs folder (LogsDir(): "CyveTorServer-yyyy-MM-dd.log")
/// and to the console. Created once by the program; it receives <see cref="ApplicationLog"/> and
/// the ASP.NET Core logs (<see cref="FileLoggerExtensions.AddFileLogger"/>).
/// Settings: "logging.debug" (write debug lines), "logging.keepDays" (default 30).
/// </summary>
public sealed class FileLoggerWriter : IDisposable
{
    public const string LogFileName = "CyveTorServer.log";

    private readonly DailyRollingFile _file;
    private readonly IDisposable _applicationLogRegistration;

    public FileLoggerWriter(GlobalAppSettings appSettings)
        : this(appSettings.GetSnapshotForGlobalScope())
    {
    }

    public FileLoggerWriter(IGlobalAppSettingsSnapshot settings)
        : this(Path.Combine(settings.LogsDir(), LogFileName), settings.Get<int?>("logging.keepDays") ?? 30, writeToConsole: true)
    {
        if (settings.Get<bool>("logging.debug"))
            ApplicationLog.DebugEnabled = true;
    }

    public FileLoggerWriter(string filePath, int keepDays, bool writeToConsole)
    {
        _file = new DailyRollingFile(filePath, keepDays, null);
        WriteToConsole = writeToConsole;
        _applicationLogRegistration = ApplicationLog.AddWriter(Write);
    }

    public bool WriteToConsole { get; }

    public string CurrentFilePath => _file.CurrentFilePath;

    public void Write(ApplicationLogLevel level, string message)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " +
                   level.ToString().ToUpperInvariant() + " " + message;
        _file.WriteLine(line);
        if (WriteToConsole)
        {
            if (level == ApplicationLogLevel.Error)
                Console.Error.WriteLine(line);
            else
                Console.WriteLine(line);
        }
    }

    public void Dispose()
    {
        _applicationLogRegistration.Dispose();
        _file.Dispose();
    }
}
