using Oblatix.CyveTor.Shared.DatabaseVersioning;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;

public static class SqlUpgradeHelper
{
    /// <summary>
    /// Compares the stored version (and the newest version known by the last server that used the
    /// database) with the newest updater.
    /// </summary>
    public static DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow? latestVersionRow, DatabaseLastUseRow? lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
    {
        var latestVersion = updaters.Length == 0 ? new Version(0, 0) : updaters.Max(u => u.Version)!;
        var currentVersion = latestVersionRow?.Version;
        if (currentVersion == null)
            return new DatabaseVersionCheckResult(DatabaseVersionState.NotCreated, null, latestVersion);
        if (currentVersion > latestVersion || lastUseRow != null && lastUseRow.LatestKnownVersion > latestVersion)
            return new DatabaseVersionCheckResult(DatabaseVersionState.IncompatibleVersion, currentVersion, latestVersion);
        return new DatabaseVersionCheckResult(
            currentVersion < latestVersion ? DatabaseVersionState.UpgradeNeeded : DatabaseVersionState.UpToDate,
            currentVersion,
            latestVersion);
    }

    /// <summary>
    /// The updaters newer than the stored version, in version order.
    /// </summary>
    public static ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow? latestVersionRow, DatabaseLastUseRow? lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
    {
        var currentVersion = latestVersionRow?.Version;
        return updaters
            .Where(u => currentVersion == null || u.Version > currentVersion)
            .OrderBy(u => u.Version)
            .ToArray();
    }
}
