/*
 * Opens a setup connection to a named server with the given credentials, or only tests whether
 * those credentials log in and returns the answer as a bool.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public interface ISetupDatabaseProvider
{
	Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string username, string password, CancellationToken cancellationToken = default);
	Task<bool> TryLoginAsync(string serverName, string username, string password, CancellationToken cancellationToken = default);
}
