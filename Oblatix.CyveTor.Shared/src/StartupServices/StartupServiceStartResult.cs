namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// What a startup service reports from StartAsync. Failed is logged as an error and startup goes
/// on; WaitNext stops the startup there (the services after it are not started); every other value
/// means the service is up and startup goes on.
/// </summary>
public enum StartupServiceStartResult
{
    None,
    NotStarted,
    Started,
    Running,
    Success,
    Ok,
    Completed,
    Finished,
    Initialized,
    Unknown,
    Failed,
    WaitNext,
}
