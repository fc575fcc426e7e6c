namespace Oblatix.CyveTor.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry : LogEntry
{
    public override string Message => "Application stopped.";
}
