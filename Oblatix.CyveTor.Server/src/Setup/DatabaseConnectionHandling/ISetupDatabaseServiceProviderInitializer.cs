/*
 * Extends the setup database service provider with an async lock that hands back an IDisposable,
 * plus async initialize and uninitialize steps, each of which accepts an optional cancellation
 * token.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

public interface ISetupDatabaseServiceProviderInitializer : ISetupDatabaseServiceProvider, IServiceProvider
{
	Task<IDisposable> LockAsync(CancellationToken cancellationToken = default);
	Task InitializeAsync(CancellationToken cancellationToken = default);
	Task UninitializeAsync(CancellationToken cancellationToken = default);
}
