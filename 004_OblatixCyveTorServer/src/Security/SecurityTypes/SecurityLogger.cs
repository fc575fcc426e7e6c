/*
 * Sends one message to the injected logger at a level chosen from the entry type and, when console
 * output is enabled, also writes it through ConsoleWriter with the same entry type.
 */
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

public class SecurityLogger
{
    private readonly ILogger _logger;
    private readonly bool _logToConsole;

    public SecurityLogger(ILogger logger, bool logToConsole)
    {
        _logger = logger;
        _logToConsole = logToConsole;
    }

    public void Log(ConsoleWriterEntryType entryType, string? entry)
    {
        switch (entryType)
        {
            case ConsoleWriterEntryType.Error:
                _logger.LogError(entry);
                break;
            case ConsoleWriterEntryType.Warning:
                _logger.LogWarning(entry);
                break;
            // Every entry type other than Error and Warning, such as Information or Success, is
            // logged at Information level.
            default:
                _logger.LogInformation(entry);
                break;
        }
        if (_logToConsole)
            ConsoleWriter.Write(entryType, entry);
    }
}
