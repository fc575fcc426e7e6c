/*
 * A disposable database connection used during setup to check whether databases and users exist,
 * to create them, and to make a user the owner of a database. Every call is async and accepts an
 * optional cancellation token.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public interface ISetupDatabaseConnection : IDisposable
{
	Task<bool> DatabaseExistsAsync(string databaseName, CancellationToken cancellationToken = default);
	Task CreateDatabaseAsync(string databaseName, CancellationToken cancellationToken = default);
	Task<bool> UserExistsAsync(string username, CancellationToken cancellationToken = default);
	Task CreateUserAsync(string username, string password, CancellationToken cancellationToken = default);
	Task SetDatabaseOwnerAsync(string databaseName, string username, CancellationToken cancellationToken = default);
}
