namespace Oblatix.CyveTor.Server.Hosting;

/// <summary>
/// Starting until the startup services have run (failed ones included), then Started.
/// </summary>
public enum StartupServicesState
{
    Starting,
    Started,
}
