using System.Net;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling.Sqlite;

/// <summary>
/// The SQLite choice of the setup wizard. No storage plugin provides SQLite, so the wizard shows
/// an error that leads back to the choice of provider.
/// </summary>
public class SqliteDatabaseConnectionHandler
{
    public Task<string> HandleSqliteDatabaseProviderSelectedAndGetNavigationUrlAsync(CancellationToken cancellationToken = default)
    {
        var available = StorageConfigurationService.FindDatabaseServiceProviders()
            .Select(p => p.Attribute.Provider)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return Task.FromResult(Urls.Error(
            WebUtility.UrlEncode("No storage plugin provides SQLite. Available: " + string.Join(", ", available)),
            WebUtility.UrlEncode(Urls.DatabaseProviders(""))));
    }
}
