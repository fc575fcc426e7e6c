namespace Oblatix.CyveTor.Shared.Logging.LogEntries;

/// <summary>
/// A structured entry of the application log; written as its <see cref="Message"/>.
/// </summary>
public abstract class LogEntry
{
    public abstract string Message { get; }

    public override string ToString() => Message;
}
