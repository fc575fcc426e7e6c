using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.Logging;

public static class FileLoggerExtensions
{
    /// <summary>
    /// Sends the ASP.NET Core logs (warnings and above, and everything of the CyveTor categories
    /// from Information up) to the file logger.
    /// </summary>
    public static ILoggingBuilder AddFileLogger(this ILoggingBuilder builder, FileLoggerWriter writer)
    {
        builder.AddProvider(new FileLoggerProvider(writer));
        return builder;
    }

    private sealed class FileLoggerProvider(FileLoggerWriter writer) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new FileLogger(writer, categoryName);

        public void Dispose()
        {
        }
    }

    private sealed class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        private readonly LogLevel _minimumLevel =
            category.StartsWith("Oblatix.", StringComparison.Ordinal) || category.StartsWith("CyveTor.", StringComparison.Ordinal)
                ? LogLevel.Information
                : LogLevel.Warning;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && (logLevel >= _minimumLevel || (logLevel >= LogLevel.Debug && ApplicationLog.DebugEnabled));

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var message = category + ": " + formatter(state, exception);
            if (exception is not null)
                message += Environment.NewLine + exception;
            var level = logLevel switch
            {
                >= LogLevel.Error => ApplicationLogLevel.Error,
                LogLevel.Warning => ApplicationLogLevel.Warning,
                LogLevel.Information => ApplicationLogLevel.Info,
                _ => ApplicationLogLevel.Debug,
            };
            writer.Write(level, message);
        }
    }
}
