namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// A service that the server starts once, in the order of the startup service registry, and stops
/// when the server stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
