/*
 * A service provider for setup-time database services that also reports whether it has been
 * initialized yet.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

public interface ISetupDatabaseServiceProvider : IServiceProvider
{
	bool IsInitialized { get; }
}
