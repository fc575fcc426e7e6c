using System.Globalization;
using Oblatix.CyveTor.Shared.Logging.LogEntries;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// The process-wide application log. Lines go to every registered writer (the
/// <see cref="FileLoggerWriter"/> of the running program); debug lines only when
/// <see cref="DebugEnabled"/> is set.
/// </summary>
public static class ApplicationLog
{
    private static readonly object Sync = new();
    private static Action<ApplicationLogLevel, string>[] _writers = [];

    public static bool DebugEnabled { get; set; }

    /// <summary>
    /// Adds a writer of log lines; disposing the result removes it.
    /// </summary>
    public static IDisposable AddWriter(Action<ApplicationLogLevel, string> writer)
    {
        lock (Sync)
        {
            _writers = [.. _writers, writer];
        }

        return new Remover(writer);
    }

    public static void WriteDebug(string message)
    {
        if (DebugEnabled)
            Write(ApplicationLogLevel.Debug, message);
    }

    public static void WriteDebug(string format, params object?[] args)
    {
        if (DebugEnabled)
            Write(ApplicationLogLevel.Debug, Format(format, args));
    }

    public static void WriteInfo(string message) => Write(ApplicationLogLevel.Info, message);

    public static void WriteInfo(string format, params object?[] args) => Write(ApplicationLogLevel.Info, Format(format, args));

    public static void WriteInfo(LogEntry entry) => Write(ApplicationLogLevel.Info, entry.Message);

    public static void WriteWarning(string message) => Write(ApplicationLogLevel.Warning, message);

    public static void WriteError(string message) => Write(ApplicationLogLevel.Error, message);

    public static void WriteError(string format, params object?[] args) => Write(ApplicationLogLevel.Error, Format(format, args));

    public static void WriteError(Exception exception) => Write(ApplicationLogLevel.Error, exception.ToString());

    public static void WriteError(Exception exception, string message) => Write(ApplicationLogLevel.Error, message + Environment.NewLine + exception);

    public static void Write(ApplicationLogLevel level, string message)
    {
        var writers = _writers;
        if (writers.Length == 0)
        {
            // Nobody writes the log yet (early start, tools, tests): errors still go to stderr.
            if (level == ApplicationLogLevel.Error)
                Console.Error.WriteLine(message);
            return;
        }

        foreach (var writer in writers)
        {
            try
            {
                writer(level, message);
            }
            catch
            {
                // A failing log writer must not break the caller.
            }
        }
    }

    private static string Format(string format, object?[] args) =>
        args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);

    private sealed class Remover(Action<ApplicationLogLevel, string> writer) : IDisposable
    {
        public void Dispose()
        {
            lock (Sync)
            {
                _writers = _writers.Where(w => w != writer).ToArray();
            }
        }
    }
}
