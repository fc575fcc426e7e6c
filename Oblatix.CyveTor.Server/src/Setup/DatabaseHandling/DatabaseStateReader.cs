using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseVersioning;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// Reads the state of the configured database (or of the database settings given) without
/// changing it: not configured, up to date, to be created or upgraded, or newer than this server.
/// </summary>
public class DatabaseStateReader(DatabaseServiceProviderFactory databaseServiceProviderFactory, GlobalAppSettings appSettings)
{
    public async Task<DatabaseState> GetAsync(DynamicSettings? databaseSettings, CancellationToken cancellationToken = default)
    {
        var settings = appSettings.GetSnapshot().GetDynamicSettings();
        if (databaseSettings != null)
            settings = settings.Delete("database").Delete("reporting.database").Merge(databaseSettings);
        // SQLite needs no connection string: its files lie in the data folder.
        var provider = settings.Get<string?>("database.provider");
        if (string.IsNullOrWhiteSpace(provider)
            || (!string.Equals(provider, "SQLite", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(settings.Get<string?>("database.connectionString"))))
        {
            return DatabaseState.NotConfigured;
        }

        using var serviceProvider = databaseServiceProviderFactory.Create(databaseSettings);
        var results = await serviceProvider.GetRequiredService<DatabaseInitializationService>().CheckAsync(cancellationToken).ConfigureAwait(false);
        if (results.Any(r => r.State == DatabaseVersionState.IncompatibleVersion))
            return DatabaseState.IncompatibleVersion;
        return results.All(r => r.State == DatabaseVersionState.UpToDate) ? DatabaseState.UpToDate : DatabaseState.UpgradeNeeded;
    }
}
