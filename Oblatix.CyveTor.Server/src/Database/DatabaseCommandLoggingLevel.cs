namespace Oblatix.CyveTor.Server.Database;

public enum DatabaseCommandLoggingLevel
{
    None,
    Commands,
    CommandsAndStackTraces
}
