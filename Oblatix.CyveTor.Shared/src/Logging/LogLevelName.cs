namespace Oblatix.CyveTor.Shared.Logging;

public enum ApplicationLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
