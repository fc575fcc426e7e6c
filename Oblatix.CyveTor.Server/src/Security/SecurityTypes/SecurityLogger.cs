/*
 * Sends each security message to the injected ILogger at a level picked from its
 * ConsoleWriterEntryType. When the flag given at construction is set, it also writes the message
 * to the console.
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

    public void Log(ConsoleWriterEntryType entryType, string entry)
    {
        switch (entryType)
        {
            case ConsoleWriterEntryType.Error:
                _logger.LogError(entry);
                break;
            case ConsoleWriterEntryType.Warning:
                _logger.LogWarning(entry);
                break;
            // Regular, SuccessfulResult and any other entry type are logged as information.
            default:
                _logger.LogInformation(entry);
                break;
        }

        if (_logToConsole)
        {
            ConsoleWriter.Write(entryType, entry);
        }
    }
}
